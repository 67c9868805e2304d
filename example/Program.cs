// Plays the game's part for the mod: loads it, spawns a Combat Spot and pawns, and runs each job.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CombatSpot;
using RimWorld;
using Verse;

// Loads defs and keyed strings from the mod folder and runs its startup classes; it must come
// before GetNamed below, which throws here for an unknown def name.
LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "../../../../"), Assembly.Load("CombatSpot"));

var map = new Map(9, 9);
var spotCell = new IntVec3(4, 0, 4);
Thing spot = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("FR_CombatSpot")), spotCell, map);

// Each call makes a new def with a named interact sound, which the host's PlayOneShot prints by
// name.
ThingWithComps Weapon(string label) => (ThingWithComps)ThingMaker.MakeThing(
    new ThingDef { defName = label, label = label, IsWeapon = true, soundInteract = new SoundDef { defName = "Interact_" + label } });

Pawn NewPawn(string name, string weapon, IntVec3 cell)
{
    var pawn = (Pawn)ThingMaker.MakeThing(
        new ThingDef { defName = name, label = name, thingClass = typeof(Pawn), race = new RaceProperties { Humanlike = true } });
    pawn.equipment.AddEquipment(Weapon(weapon));
    return (Pawn)GenSpawn.Spawn(pawn, cell, map);
}

// Both pawns start two cells from the spot, Ana to the south and Ben to the west.
Pawn ana = NewPawn("Ana", "assault rifle", new IntVec3(4, 0, 2));
Pawn ben = NewPawn("Ben", "knife", new IntVec3(2, 0, 4));

void Step(string what)
{
    // Fifteen ticks pass before printing, so each report shows the state after the spot has had
    // its ticks.
    map.DoTicks(15);
    Console.WriteLine("== " + what);
    foreach (Pawn pawn in new[] { ana, ben })
        Console.WriteLine($"   {pawn.LabelCap} at {pawn.Position}{(pawn.Drafted ? ", drafted" : "")}: {pawn.equipment.Primary?.LabelCap ?? "unarmed"}");
    // Lists what lies on the spot cell other than the spot and pawns, marking forbidden items.
    var lying = spotCell.GetThingList(map).Where(t => t != spot && !(t is Pawn))
        .Select(t => t.LabelCap + (t.IsForbidden(Faction.OfPlayer) ? " (forbidden)" : ""));
    Console.WriteLine("   on the spot: " + string.Join(", ", lying));
    Console.WriteLine("   inspect: " + spot.GetInspectString());
}

Step("an empty spot");
// Stored through the mod's utility, the revolver lies forbidden on the spot cell.
CombatSpotUtility.PlaceWeaponForCombatSpot(Weapon("revolver"), spotCell, map);
Step("a revolver stored on the spot");
ana.Drafted = true;
ana.Position = spotCell;
Step("Ana, drafted, steps on the spot");
ana.Position = new IntVec3(4, 0, 3);
Step("Ana leaves the spot");
ben.Position = spotCell;
Step("Ben, not drafted, steps on the spot");
ben.Drafted = true;
Step("Ben is drafted on the spot");

string file = Path.Combine(Path.GetTempPath(), "combatspot.xml");
Scribe.SaveThing(spot, file);
spot.DeSpawn();
// The variable is replaced because Step's filter compares against it; keeping the old object would
// list the loaded spot as something lying on the cell.
spot = Scribe.LoadThing(file, map);
Step("the spot is saved to " + file + " and loaded again");
ben.Position = new IntVec3(3, 0, 4);
Step("Ben leaves the spot");

Thing club = Weapon("club");
// The report prints where the club actually landed.
GenPlace.TryPlaceThing(club, spotCell, map, ThingPlaceMode.Direct);
Step($"other code places a club Direct on the spot; it lands at {club.Position}");
// A second stored weapon makes the inspect text report the spot as invalid.
CombatSpotUtility.PlaceWeaponForCombatSpot(Weapon("spear"), spotCell, map);
Step("a spear stored beside the revolver");
