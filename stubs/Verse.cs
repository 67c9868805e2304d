// Stand-in for the game that loads the mod: a plain host holding only what the mod, the example
// and the tests call. It renders nothing and plays no audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Verse
{
    public readonly record struct IntVec3(int x, int y, int z)
    {
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class Map
    {
        public readonly IntVec3 Size;
        internal readonly List<Thing>[] grid;
        internal readonly List<Thing> things = new List<Thing>();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            grid = Enumerable.Range(0, sizeX * sizeZ).Select(_ => new List<Thing>()).ToArray();
        }

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Gen.ticksGame++;
                foreach (Thing thing in things.ToList())
                    if (thing.Spawned && thing.def.tickerType == TickerType.Normal)
                        thing.DoTick();
            }
        }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) =>
            c.x >= 0 && c.x < map.Size.x && c.z >= 0 && c.z < map.Size.z;

        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.grid[c.z * map.Size.x + c.x];
    }

    public static class Gen
    {
        internal static int ticksGame;

        public static bool IsHashIntervalTick(this Thing thing, int interval) =>
            (ticksGame + thing.thingIDNumber) % interval == 0;
    }

    public enum TickerType { Never, Normal }

    public class ThingDef
    {
        public string defName;
        public string label;
        public Type thingClass = typeof(ThingWithComps);
        public TickerType tickerType;
        public bool IsWeapon { get; set; }
        public SoundDef soundInteract;
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public bool Humanlike;
    }

    public class SoundDef
    {
        public string defName;
    }

    public static class DefDatabase<T>
    {
        internal static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        /// <summary>
        /// An unknown name throws KeyNotFoundException here, while the game logs an error and
        /// returns null.
        /// </summary>
        public static T GetNamed(string defName) => defs[defName];
    }

    public class Thing
    {
        private static int nextID;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        internal bool forbidden;
        private IntVec3 position;

        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public string LabelCap => char.ToUpper(def.label[0]) + def.label.Substring(1);

        public IntVec3 Position
        {
            get => position;
            set
            {
                if (Map != null)
                    position.GetThingList(Map).Remove(this);
                position = value;
                if (Map != null)
                    position.GetThingList(Map).Add(this);
            }
        }

        public void DeSpawn()
        {
            position.GetThingList(Map).Remove(this);
            Map.things.Remove(this);
            Map = null;
        }

        protected virtual void Tick() { }

        internal void DoTick() => Tick();

        public virtual string GetInspectString() => "";

        public virtual void ExposeData()
        {
            if (Scribe.saving)
            {
                Scribe.node.Add(new XElement("def", def.defName), new XElement("id", thingIDNumber),
                    new XElement("x", position.x), new XElement("z", position.z));
                return;
            }
            thingIDNumber = (int)Scribe.node.Element("id");
            position = new IntVec3((int)Scribe.node.Element("x"), 0, (int)Scribe.node.Element("z"));
        }
    }

    public class ThingWithComps : Thing { }

    public class Building : ThingWithComps { }

    public class Pawn : ThingWithComps
    {
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public bool Drafted { get; set; }
        public bool Dead { get; set; }
        public RaceProperties RaceProps => def.race;
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary { get; private set; }

        public void Remove(ThingWithComps eq)
        {
            if (Primary == eq)
                Primary = null;
        }

        /// <summary>
        /// Replaces any current primary without a check; the game refuses to add a second primary.
        /// </summary>
        public void AddEquipment(ThingWithComps eq) => Primary = eq;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Sets position and lists the thing on the map but calls no SpawnSetup and checks no
        /// bounds, both of which the game does when spawning.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            cell.GetThingList(map).Add(thing);
            map.things.Add(thing);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, Predicate<IntVec3> extraValidator = null)
        {
            IEnumerable<IntVec3> cells = mode == ThingPlaceMode.Direct
                ? new[] { center }
                : Enumerable.Range(0, map.Size.x * map.Size.z)
                    .Select(i => new IntVec3(i % map.Size.x, 0, i / map.Size.x))
                    .OrderBy(c => (c.x - center.x) * (c.x - center.x) + (c.z - center.z) * (c.z - center.z));
            foreach (IntVec3 c in cells)
            {
                if (c.InBounds(map) && (extraValidator == null || extraValidator(c)))
                {
                    GenSpawn.Spawn(thing, c, map);
                    return true;
                }
            }
            return false;
        }
    }

    public readonly record struct TargetInfo(IntVec3 Cell, Map Map, bool AllowNullMap);

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key) => keyed.TryGetValue(key, out string text) ? text : key;
    }

    public enum LookMode { Reference }

    public static class Scribe
    {
        internal static bool saving;
        internal static XElement node;
        internal static Map map;

        public static void SaveThing(Thing thing, string path)
        {
            saving = true;
            node = new XElement("thing");
            thing.ExposeData();
            node.Save(path);
        }

        public static Thing LoadThing(string path, Map map)
        {
            saving = false;
            node = XElement.Load(path);
            Scribe.map = map;
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)node.Element("def")));
            thing.ExposeData();
            return GenSpawn.Spawn(thing, thing.Position, map);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref HashSet<T> set, string label, LookMode mode) where T : Thing
        {
            if (Scribe.saving)
            {
                Scribe.node.Add(new XElement(label, set.Select(t => new XElement("li", t.thingIDNumber))));
                return;
            }
            List<int> ids = Scribe.node.Element(label).Elements().Select(e => (int)e).ToList();
            set = Scribe.map.things.OfType<T>().Where(t => ids.Contains(t.thingIDNumber)).ToHashSet();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class LoadedModManager
    {
        public static void LoadMod(string root, Assembly assembly)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                foreach (XElement e in XElement.Load(file).Elements("ThingDef"))
                {
                    var def = new ThingDef
                    {
                        defName = (string)e.Element("defName"),
                        label = (string)e.Element("label"),
                        thingClass = assembly.GetType((string)e.Element("thingClass")),
                        tickerType = Enum.Parse<TickerType>((string)e.Element("tickerType") ?? "Never"),
                    };
                    DefDatabase<ThingDef>.defs[def.defName] = def;
                }
            }
            foreach (string file in Directory.GetFiles(Path.Combine(root, "Languages", "English", "Keyed"), "*.xml"))
                foreach (XElement e in XElement.Load(file).Elements())
                    Translator.keyed[e.Name.LocalName] = e.Value;
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// Any thing can be forbidden here and warnOnFail is ignored; the game keeps the flag on a
        /// forbiddable component and, with warnOnFail, logs an error when the thing has none.
        /// </summary>
        public static void SetForbidden(this Thing thing, bool value, bool warnOnFail) => thing.forbidden = value;

        public static bool IsForbidden(this Thing thing, Faction faction) => thing.forbidden;
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None }

    public readonly record struct SoundInfo(TargetInfo Target, MaintenanceType Maintenance)
    {
        public static SoundInfo InMap(TargetInfo target, MaintenanceType maintenance) => new SoundInfo(target, maintenance);
    }

    public static class SoundStarter
    {
        /// <summary>
        /// Plays nothing and only logs the sound's def name and cell, where the game plays the
        /// sound at that place.
        /// </summary>
        public static void PlayOneShot(this SoundDef sound, SoundInfo info) =>
            Log.Message($"[sound] {sound.defName} at {info.Target.Cell}");
    }
}
