/*
 * Turns a building into a weapon-swap spot. Every 15 ticks it scans its own cell for living
 * humanlike pawns. It swaps a drafted newcomer's primary weapon with the single forbidden weapon
 * lying there, and swaps back when a tracked pawn leaves the cell. The tracked-pawn set is shared
 * by the entry and exit passes and is saved with the map. Weapons reach the cell through
 * CombatSpotUtility, which raises a thread-local flag so the Harmony prefix on
 * GenPlace.TryPlaceThing lets them land there; any other Direct placement of a weapon onto a spot
 * cell becomes a Near placement that skips the cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.Sound;

namespace CombatSpot
{
    public class Building_CombatSpot : Building
    {
        /// <summary>
        /// Pawns already handled on entry. A pawn stays here until it is seen off the cell, so
        /// standing on the spot never triggers a second swap.
        /// </summary>
        private HashSet<Pawn> activePawns = new HashSet<Pawn>();

        protected override void Tick()
        {
            base.Tick();

            if (!Spawned)
                return;

            if (!this.IsHashIntervalTick(15))
                return;

            CheckPawns();
        }

        private void CheckPawns()
        {
            List<Pawn> pawnsOnSpot = this.Position
                .GetThingList(this.Map)
                .OfType<Pawn>()
                .Where(p => p.Spawned && !p.Dead && p.RaceProps.Humanlike)
                .ToList();

            Log.Message($"[LANDALIO] Combat Spot check at {this.Position}: pawns={pawnsOnSpot.Count}, active={activePawns.Count}");

            foreach (Pawn pawn in pawnsOnSpot)
            {
                if (activePawns.Contains(pawn))
                    continue;

                // An undrafted pawn is skipped but not recorded, so drafting it later while it is
                // still on the cell triggers the entry swap on a following check.
                if (!pawn.Drafted)
                    continue;

                TryEnter(pawn);
                // Recorded even when TryEnter swapped nothing, for example when the spot holds
                // zero or two forbidden weapons, so the pawn is not retried until it leaves and
                // returns.
                activePawns.Add(pawn);
            }

            // Iterates a copy because entries are removed inside the loop. A pawn that is
            // undrafted while still on the cell stays active; exit fires only when it leaves the
            // cell.
            foreach (Pawn pawn in activePawns.ToList())
            {
                if (pawnsOnSpot.Contains(pawn))
                    continue;

                TryExit(pawn);
                activePawns.Remove(pawn);
            }
        }

        private void TryEnter(Pawn pawn)
        {
            if (pawn?.equipment == null)
                return;

            ThingWithComps singleForbiddenWeapon = GetSingleForbiddenWeaponOnSpot();
            if (singleForbiddenWeapon == null)
                return;

            ThingWithComps currentPrimary = pawn.equipment.Primary;

            // The spot weapon is taken off the map before the pawn's weapon is placed. The cell
            // then ends with only the pawn's old weapon as its single forbidden weapon, ready for
            // the swap back.
            singleForbiddenWeapon.DeSpawn();

            if (currentPrimary != null)
            {
                pawn.equipment.Remove(currentPrimary);
                CombatSpotUtility.PlaceWeaponForCombatSpot(currentPrimary, Position, Map);
            }

            pawn.equipment.AddEquipment(singleForbiddenWeapon);
            singleForbiddenWeapon.SetForbidden(false, false);

            var sound = singleForbiddenWeapon.def.soundInteract;
            if (sound != null)
            {
                sound.PlayOneShot(
                    SoundInfo.InMap(
                        new TargetInfo(
                            pawn.Position,
                            pawn.Map,
                            false),
                        MaintenanceType.None));
            }
        }

        /// <summary>
        /// Runs after the pawn is already off the cell, so weapons are placed at the spot's
        /// Position, not where the pawn stands; a dead or despawned pawn is left untouched.
        /// </summary>
        private void TryExit(Pawn pawn)
        {
            if (pawn?.equipment == null || pawn.Dead || !pawn.Spawned)
                return;

            ThingWithComps currentPrimary = pawn.equipment.Primary;
            if (currentPrimary == null)
                return;

            // Normally this finds the weapon the pawn left there on entry, and the swap reverses
            // the entry swap.
            ThingWithComps singleForbiddenWeapon = GetSingleForbiddenWeaponOnSpot();
            if (singleForbiddenWeapon != null)
            {
                singleForbiddenWeapon.DeSpawn();
                pawn.equipment.Remove(currentPrimary);
                CombatSpotUtility.PlaceWeaponForCombatSpot(currentPrimary, Position, Map);
                pawn.equipment.AddEquipment(singleForbiddenWeapon);
                singleForbiddenWeapon.SetForbidden(false, false);

                var sound = singleForbiddenWeapon.def.soundInteract;
                if (sound != null)
                {
                    sound.PlayOneShot(
                        SoundInfo.InMap(
                            new TargetInfo(
                                pawn.Position,
                                pawn.Map,
                                false),
                            MaintenanceType.None));
                }
            }
            else
            {
                // With zero or several forbidden weapons present, the carried weapon is dropped on
                // the spot, forbidden, and the pawn leaves unarmed.
                pawn.equipment.Remove(currentPrimary);
                CombatSpotUtility.PlaceWeaponForCombatSpot(currentPrimary, Position, Map);
            }
        }

        private ThingWithComps GetSingleForbiddenWeaponOnSpot()
        {
            List<ThingWithComps> forbiddenWeapons = GetForbiddenWeaponsOnSpot();
            // Zero weapons or two-plus weapons both give null, which turns the swap into a no-op.
            return forbiddenWeapons.Count == 1 ? forbiddenWeapons[0] : null;
        }

        private List<ThingWithComps> GetForbiddenWeaponsOnSpot()
        {
            return Position
                .GetThingList(Map)
                .OfType<ThingWithComps>()
                .Where(CombatSpotUtility.IsForbiddenWeapon)
                .ToList();
        }

        /// <summary>
        /// Mirrors the single-weapon rule: one stored weapon is named, none reports empty, and more
        /// than one reports the spot as invalid.
        /// </summary>
        public override string GetInspectString()
        {
            string baseString = base.GetInspectString();
            List<ThingWithComps> storedWeapons = GetForbiddenWeaponsOnSpot();

            string extra;
            if (storedWeapons.Count == 0)
            {
                extra = "FR_CombatSpot_StoredWeapon".Translate() + ": " + "FR_CombatSpot_None".Translate();
            }
            else if (storedWeapons.Count == 1)
            {
                extra = "FR_CombatSpot_StoredWeapon".Translate() + ": " + storedWeapons[0].LabelCap;
            }
            else
            {
                extra = "FR_CombatSpot_Invalid".Translate();
            }

            return string.IsNullOrEmpty(baseString)
                ? extra
                : baseString + "\n" + extra;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Saved as references, so after loading the same pawns count as already entered and
            // aren't swapped again while they stay on the cell.
            Scribe_Collections.Look(ref activePawns, "activePawns", LookMode.Reference);
        }
    }

    [StaticConstructorOnStartup]
    public static class CombatSpotHarmonyInit
    {
        /// <summary>
        /// Runs once at startup and applies every [HarmonyPatch] class in this assembly, which
        /// installs the GenPlace prefix below.
        /// </summary>
        static CombatSpotHarmonyInit()
        {
            var harmony = new Harmony("lanremex.landalio.combatspot");
            harmony.PatchAll();
        }
    }

    public static class CombatSpotUtility
    {
        [ThreadStatic]
        private static bool allowDirectPlacementOnCombatSpot;

        public static bool AllowDirectPlacementOnCombatSpot => allowDirectPlacementOnCombatSpot;

        public static bool IsWeapon(Thing thing)
        {
            return thing != null && thing.def != null && thing.def.IsWeapon;
        }

        public static bool IsForbiddenWeapon(Thing thing)
        {
            return IsWeapon(thing) && thing.IsForbidden(Faction.OfPlayer);
        }

        public static bool HasCombatSpot(IntVec3 cell, Map map)
        {
            if (map == null || !cell.InBounds(map))
                return false;

            return cell.GetThingList(map)
                .Any(t => t is Building_CombatSpot);
        }

        public static bool IsForbiddenWeaponOnCombatSpot(Thing thing)
        {
            if (!IsForbiddenWeapon(thing) || !thing.Spawned || thing.Map == null)
                return false;

            return HasCombatSpot(thing.Position, thing.Map);
        }

        public static void PlaceWeaponForCombatSpot(ThingWithComps weapon, IntVec3 cell, Map map)
        {
            if (weapon == null || map == null)
                return;

            // The previous value is restored in finally, so nested calls or an exception leave the
            // flag as it was.
            bool previous = allowDirectPlacementOnCombatSpot;
            allowDirectPlacementOnCombatSpot = true;

            try
            {
                // With the flag raised the prefix returns early, so Direct placement may put the
                // weapon on the spot cell itself; if that fails, Near places it on or beside the
                // cell.
                bool placed = GenPlace.TryPlaceThing(
                    weapon,
                    cell,
                    map,
                    ThingPlaceMode.Direct);

                if (!placed)
                {
                    GenPlace.TryPlaceThing(
                        weapon,
                        cell,
                        map,
                        ThingPlaceMode.Near);
                }

                // Forbidding marks the weapon as stored on the spot, which is what
                // GetForbiddenWeaponsOnSpot looks for.
                weapon.SetForbidden(true, false);
            }
            finally
            {
                allowDirectPlacementOnCombatSpot = previous;
            }
        }
    }

    [HarmonyPatch]
    public static class Patch_GenPlace_TryPlaceThing
    {
        /// <summary>
        /// Selects every GenPlace.TryPlaceThing overload declared with Thing, IntVec3, Map and
        /// ThingPlaceMode as its first four parameters; Harmony binds the prefix's arguments by
        /// name.
        /// </summary>
        public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(GenPlace))
                .Where(m =>
                    m.Name == "TryPlaceThing" &&
                    m.GetParameters().Length >= 4 &&
                    m.GetParameters()[0].ParameterType == typeof(Thing) &&
                    m.GetParameters()[1].ParameterType == typeof(IntVec3) &&
                    m.GetParameters()[2].ParameterType == typeof(Map) &&
                    m.GetParameters()[3].ParameterType == typeof(ThingPlaceMode));
        }

        /// <summary>
        /// Example: a weapon placed Direct at spot cell (5,0,5) outside PlaceWeaponForCombatSpot
        /// becomes a Near placement whose validator rejects (5,0,5), so it lands on a neighbouring
        /// cell. Non-weapons, and Near or other modes, pass through unchanged.
        /// </summary>
        public static void Prefix(
            Thing thing,
            ref IntVec3 center,
            Map map,
            ref ThingPlaceMode mode,
            ref System.Predicate<IntVec3> extraValidator)
        {
            if (CombatSpotUtility.AllowDirectPlacementOnCombatSpot)
                return;

            if (map == null)
                return;

            if (!CombatSpotUtility.IsWeapon(thing))
                return;

            if (!CombatSpotUtility.HasCombatSpot(center, map))
                return;

            if (mode != ThingPlaceMode.Direct)
                return;

            // Ref parameters can't be captured in a lambda, so the cell and the old validator are
            // copied into locals first.
            IntVec3 originalCell = center;
            var oldValidator = extraValidator;

            // Keeps any validator the caller supplied and only adds the exclusion of the spot
            // cell.
            extraValidator = c =>
                c != originalCell &&
                (oldValidator == null || oldValidator(c));

            mode = ThingPlaceMode.Near;
        }
    }
}
