/*
 * xUnit tests that load the mod's defs, keyed strings and startup classes once, then give every
 * test a fresh 5x5 map with a Combat Spot spawned at its centre. Helpers store weapons on the spot
 * through CombatSpotUtility and spawn a humanlike pawn holding the shared rifle on the spot, then
 * advance the map so the spot can react. The tests cover the weapon swap when a pawn enters,
 * leaves or is drafted later, the cases where no swap happens, the inspect text, a save and load
 * of the spot, and how GenPlace placement onto the spot is redirected or left alone.
 */
using System;
using System.IO;
using CombatSpot;
using RimWorld;
using Verse;
using Xunit;

public class CombatSpotTests
{
    /// <summary>
    /// Runs once for the class, while xUnit builds a new instance for each test; the mod folder
    /// four levels above the output directory must hold Defs and Languages/English/Keyed, or
    /// LoadMod throws.
    /// </summary>
    static CombatSpotTests() =>
        LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "../../../../"), typeof(Building_CombatSpot).Assembly);

    /// <summary>
    /// A new map per test keeps grids apart, but the host's tick counter and thing ID counter are
    /// static and keep growing across tests, so no test may rely on their absolute values.
    /// </summary>
    private readonly Map map = new Map(5, 5);
    private readonly IntVec3 cell = new IntVec3(2, 0, 2);
    private readonly IntVec3 away = new IntVec3(0, 0, 0);
    private Thing spot;
    /// <summary>
    /// PawnOnSpot equips this one rifle, so each test spawns at most one such pawn.
    /// </summary>
    private readonly ThingWithComps rifle = Weapon("rifle");

    public CombatSpotTests() =>
        spot = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("FR_CombatSpot")), cell, map);

    private static ThingWithComps Weapon(string label) =>
        (ThingWithComps)ThingMaker.MakeThing(new ThingDef { defName = label, label = label, IsWeapon = true });

    private ThingWithComps Stored(string label)
    {
        ThingWithComps weapon = Weapon(label);
        CombatSpotUtility.PlaceWeaponForCombatSpot(weapon, cell, map);
        return weapon;
    }

    /// <summary>
    /// The pawn's draft state is set before it is spawned, so the spot first sees it already
    /// drafted or not; the 15 ticks run before it is returned.
    /// </summary>
    private Pawn PawnOnSpot(bool drafted = true)
    {
        var pawn = (Pawn)ThingMaker.MakeThing(
            new ThingDef { label = "pawn", thingClass = typeof(Pawn), race = new RaceProperties { Humanlike = true } });
        pawn.equipment.AddEquipment(rifle);
        pawn.Drafted = drafted;
        GenSpawn.Spawn(pawn, cell, map);
        map.DoTicks(15);
        return pawn;
    }

    /// <summary>
    /// Stored means both lying on the spot cell and forbidden to the player.
    /// </summary>
    private void AssertStored(ThingWithComps weapon)
    {
        Assert.Contains(weapon, cell.GetThingList(map));
        Assert.True(weapon.IsForbidden(Faction.OfPlayer));
    }

    [Fact]
    public void DraftedPawnEnteringTakesStoredWeaponAndLeavesItsOwn()
    {
        ThingWithComps revolver = Stored("revolver");
        Pawn pawn = PawnOnSpot();
        Assert.Same(revolver, pawn.equipment.Primary);
        // Once equipped, the stored weapon is off the map and no longer forbidden.
        Assert.False(revolver.Spawned || revolver.IsForbidden(Faction.OfPlayer));
        AssertStored(rifle);
    }

    [Fact]
    public void PawnLeavingSwapsBack()
    {
        ThingWithComps revolver = Stored("revolver");
        Pawn pawn = PawnOnSpot();
        pawn.Position = away;
        map.DoTicks(15);
        Assert.Same(rifle, pawn.equipment.Primary);
        AssertStored(revolver);
    }

    [Fact]
    public void InspectStringNamesNoneOneOrInvalid()
    {
        Assert.Equal("Stored weapon: none", spot.GetInspectString());
        Stored("revolver");
        Assert.Equal("Stored weapon: Revolver", spot.GetInspectString());
        Stored("spear");
        Assert.Equal("Invalid: more than one weapon is stored on this spot", spot.GetInspectString());
    }

    [Fact]
    public void LoadedSpotKeepsTrackedPawnAsEntered()
    {
        ThingWithComps revolver = Stored("revolver");
        Pawn pawn = PawnOnSpot();
        // Saving, despawning and loading gives a new spot object whose tracked pawns are rebuilt
        // from IDs of things on the map; the pawn still holding the revolver after the next ticks
        // shows it was not handled as a fresh arrival.
        string file = Path.GetTempFileName();
        Scribe.SaveThing(spot, file);
        spot.DeSpawn();
        spot = Scribe.LoadThing(file, map);
        map.DoTicks(15);
        Assert.Same(revolver, pawn.equipment.Primary);
        pawn.Position = away;
        map.DoTicks(15);
        Assert.Same(rifle, pawn.equipment.Primary);
    }

    [Fact]
    public void DirectWeaponPlacementOntoSpotLandsOnNeighbour()
    {
        // The call reports success, yet the weapon lands on a cell one step away orthogonally,
        // such as (1,2) or (2,3) beside the spot at (2,2).
        Assert.True(GenPlace.TryPlaceThing(rifle, cell, map, ThingPlaceMode.Direct));
        Assert.NotEqual(cell, rifle.Position);
        Assert.Equal(1, Math.Abs(rifle.Position.x - cell.x) + Math.Abs(rifle.Position.z - cell.z));
    }

    [Fact]
    public void UndraftedPawnIsSwappedOnceDrafted()
    {
        ThingWithComps revolver = Stored("revolver");
        Pawn pawn = PawnOnSpot(drafted: false);
        Assert.Same(rifle, pawn.equipment.Primary);
        // Drafting while already standing on the spot is enough; the pawn need not re-enter.
        pawn.Drafted = true;
        map.DoTicks(15);
        Assert.Same(revolver, pawn.equipment.Primary);
    }

    [Fact]
    public void TwoStoredWeaponsSwapNothingAndExitDropsCarriedWeapon()
    {
        // With two stored weapons nothing is swapped on entry, and on leaving the pawn's own rifle
        // is left behind as stored, so it ends unarmed.
        Stored("revolver");
        Stored("spear");
        Pawn pawn = PawnOnSpot();
        Assert.Same(rifle, pawn.equipment.Primary);
        pawn.Position = away;
        map.DoTicks(15);
        Assert.Null(pawn.equipment.Primary);
        AssertStored(rifle);
    }

    [Fact]
    public void DeadPawnIsLeftUntouchedOnExit()
    {
        ThingWithComps revolver = Stored("revolver");
        Pawn pawn = PawnOnSpot();
        // The pawn dies while still on the spot and keeps the revolver, and the rifle stays
        // stored.
        pawn.Dead = true;
        map.DoTicks(15);
        Assert.Same(revolver, pawn.equipment.Primary);
        AssertStored(rifle);
    }

    [Fact]
    public void NonWeaponAndNearPlacementPassThePatch()
    {
        // The stone's def leaves IsWeapon false; both things land on the spot cell, a Near search
        // trying the centre first in this host.
        Thing stone = ThingMaker.MakeThing(new ThingDef { label = "stone" });
        GenPlace.TryPlaceThing(stone, cell, map, ThingPlaceMode.Direct);
        GenPlace.TryPlaceThing(rifle, cell, map, ThingPlaceMode.Near);
        Assert.Equal(cell, stone.Position);
        Assert.Equal(cell, rifle.Position);
    }

    [Fact]
    public void CallersValidatorStillAppliesAfterThePatch()
    {
        var wanted = new IntVec3(4, 0, 4);
        // Only (4,4) passes, two cells off the spot on each axis, so the rifle reaching it shows
        // the redirected placement searches past the neighbours and still applies the caller's
        // validator.
        GenPlace.TryPlaceThing(rifle, cell, map, ThingPlaceMode.Direct, c => c == wanted);
        Assert.Equal(wanted, rifle.Position);
    }

    [Fact]
    public void PlaceWeaponForCombatSpotStoresOnTheSpotCell()
    {
        // Unlike a Direct placement by other code, the mod's own utility puts the weapon on the
        // spot cell itself.
        ThingWithComps revolver = Stored("revolver");
        Assert.Equal(cell, revolver.Position);
        AssertStored(revolver);
    }
}
