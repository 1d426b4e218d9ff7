/*
 * Runs only on the server: every tick it gathers tamed creatures near players and rewrites their
 * breeding fields, then moves fresh tamed babies. Update drives a timer, and Resolve builds the
 * prefab tables once per server session. Tick then runs Collect, which fills the adult and young
 * lists. ApplyOverrides and PlaceNewborn both read those lists. Any change to a creature is made
 * by serializing its ZDO into a new one at the wanted position and destroying the old one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

// Host-only. Tamed breeders near any player get the configured breeding limit and birth
// offset written into their ZDO, and tamed newborns are moved between their mother and
// her nearest tamed partner, so babies born in a pen stay inside it. Each creature is
// looked at once per check, even when several players are near it.
[BepInPlugin(Guid, "BreedingInPen", Version)]
public class BreedingInPenPlugin : BaseUnityPlugin
{
    public const string Guid = "Tie.BreedingInPen";
    public const string Version = "1.0.1";

    /// <summary>
    /// Keys are stable string hashes, so they are the same on every run; s_placedField is this
    /// plugin's own mark and is not a procreation field.
    /// </summary>
    private static readonly int s_hasFields = "HasFields".GetStableHashCode();
    private static readonly int s_maxCreaturesField = "Procreation.m_maxCreatures".GetStableHashCode();
    private static readonly int s_hasProcreationFields = "HasFieldsProcreation".GetStableHashCode();
    private static readonly int s_spawnOffsetField = "Procreation.m_spawnOffset".GetStableHashCode();
    private static readonly int s_spawnOffsetMaxField = "Procreation.m_spawnOffsetMax".GetStableHashCode();
    private static readonly int s_placedField = "BreedingInPen_placed".GetStableHashCode();

    /// <summary>
    /// Both tables are keyed by prefab-name hash, the same value zdo.GetPrefab() returns.
    /// _parentsOf maps an offspring prefab to every breeder prefab that births it, since several
    /// breeders can share one offspring.
    /// </summary>
    private readonly Dictionary<int, Breeder> _breeders = new Dictionary<int, Breeder>();
    private readonly Dictionary<int, List<int>> _parentsOf = new Dictionary<int, List<int>>();

    /// <summary>
    /// Reused buffers cleared on each check; _seen drops ZDOs already met in another player's
    /// overlapping sectors.
    /// </summary>
    private readonly List<ZDO> _sectorObjects = new List<ZDO>();
    private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
    private readonly List<ZDO> _adults = new List<ZDO>();
    private readonly List<ZDO> _young = new List<ZDO>();

    private ConfigEntry<float> _tickSeconds;
    private ConfigEntry<bool> _debugLog;
    private ConfigEntry<bool> _birthAtParent;
    private ConfigEntry<bool> _birthBetweenParents;
    private ConfigEntry<float> _newbornSeconds;

    /// <summary>
    /// Cleared whenever the server checks fail, so the tables are rebuilt on the next server
    /// session.
    /// </summary>
    private bool _resolved;
    private float _timer;

    private void Awake()
    {
        _tickSeconds = Config.Bind("General", "TickSeconds", 2f,
            "How often (seconds) creatures near players are checked. Newborns are moved on the first check after birth.");
        _debugLog = Config.Bind("General", "DebugLog", false, "Log every creature changed or newborn moved.");
        _birthAtParent = Config.Bind("Pen", "BirthAtParent", true,
            "Babies appear where the mother stands instead of up to 2 m behind her, so they never start on the other side of a pen fence.");
        _birthBetweenParents = Config.Bind("Pen", "BirthBetweenParents", true,
            "A newborn is moved between its mother and her nearest tamed partner a moment after birth (it may visibly jump once). Both parents are inside the pen, so the baby is too.");
        _newbornSeconds = Config.Bind("Pen", "NewbornSeconds", 20f,
            "Only tamed babies younger than this are moved, so babies that already walked around are left alone.");
    }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            ZNetScene.instance == null)
        {
            _resolved = false;
            return;
        }

        _timer += Time.deltaTime;
        // The interval never goes below 0.5 s; with TickSeconds 0 a check still runs only every
        // 0.5 s. Resetting to 0 drops any overshoot.
        if (_timer < Mathf.Max(0.5f, _tickSeconds.Value)) return;
        _timer = 0f;

        // Errors are logged, not rethrown, so the next tick runs again.
        try
        {
            if (!_resolved) Resolve();
            Tick();
        }
        catch (Exception e)
        {
            Logger.LogError(e);
        }
    }

    private void Resolve()
    {
        _resolved = true;
        _breeders.Clear();
        _parentsOf.Clear();

        // Prefabs are sorted by name so the MaxCreatures config entries are bound in the same
        // order every time.
        foreach (var prefab in ZNetScene.instance.m_prefabs.OrderBy(g => g.name, StringComparer.Ordinal))
        {
            var p = prefab.GetComponent<Procreation>();
            if (p == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Tameable>() == null ||
                prefab.GetComponent<ZNetView>() == null) continue;

            // The game's own limit, offsets and partner range are copied here from the prefab, so
            // Override can fall back to them later.
            _breeders[prefab.name.GetStableHashCode()] = new Breeder
            {
                Name = prefab.name,
                MaxCreatures = Config.Bind("MaxCreatures", prefab.name, -1,
                    $"Tamed {prefab.name} stop breeding when this many {prefab.name} and their young are within {p.m_totalCheckRange:0.#} m (the game's check). -1 keeps the game's value, {p.m_maxCreatures}."),
                Default = p.m_maxCreatures,
                SpawnOffset = p.m_spawnOffset,
                SpawnOffsetMax = p.m_spawnOffsetMax,
                PartnerRange = p.m_partnerCheckRange
            };

            // The offspring is resolved through the scene by name. A breeder whose offspring is
            // itself is never registered as young.
            var baby = p.m_offspring == null ? null : ZNetScene.instance.GetPrefab(p.m_offspring.name);
            if (baby != null && baby != prefab && baby.GetComponent<Character>() != null)
            {
                var babyHash = baby.name.GetStableHashCode();
                if (!_parentsOf.TryGetValue(babyHash, out var mothers)) _parentsOf[babyHash] = mothers = new List<int>();
                mothers.Add(prefab.name.GetStableHashCode());
            }
        }

        // Only limits of 0 or more count as set; -1 entries are left out of the log.
        var limited = string.Join(", ", _breeders.Values.Where(b => b.MaxCreatures.Value >= 0)
            .Select(b => $"{b.Name} {b.MaxCreatures.Value}"));
        Logger.LogInfo($"{_breeders.Count} breeding creature(s): {string.Join(", ", _breeders.Values.Select(b => b.Name))}. Limits: " +
                       $"{(limited.Length == 0 ? "game values" : limited)}. Birth at parent: {_birthAtParent.Value}, between parents: {_birthBetweenParents.Value}.");
    }

    private void Tick()
    {
        if (_breeders.Count == 0) return;

        Collect();

        // Overrides run before placement, and both use the lists from this Collect.
        foreach (var zdo in _adults) ApplyOverrides(zdo);

        if (_birthBetweenParents.Value)
            foreach (var baby in _young) PlaceNewborn(baby);
    }

    // Finds the objects within the near simulation distance of every player (and of the
    // host when it is not dedicated).
    private void Collect()
    {
        _adults.Clear();
        _young.Clear();
        _seen.Clear();

        var distance = ZNet.instance.GetSyncedSimulationDistance();
        // A far distance of 0 limits the search to the near-simulation sectors around each
        // position.
        var sectors = new SimulationDistance(distance.NearSimulationDistance, 0, distance.IsClassic);
        var positions = ZNet.instance.GetPeers().Select(p => p.GetRefPos()).ToList();
        if (!ZNet.instance.IsDedicated()) positions.Add(ZNet.instance.GetReferencePosition());

        foreach (var position in positions)
        {
            _sectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), sectors, _sectorObjects, null);

            foreach (var zdo in _sectorObjects)
            {
                // Untamed, invalid or already-seen ZDOs are skipped. A prefab that is both a
                // breeder and an offspring counts as an adult.
                if (!zdo.IsValid() || !_seen.Add(zdo.m_uid) || !zdo.GetBool(ZDOVars.s_tamed)) continue;
                var prefab = zdo.GetPrefab();
                if (_breeders.ContainsKey(prefab)) _adults.Add(zdo);
                else if (_parentsOf.ContainsKey(prefab)) _young.Add(zdo);
            }
        }
    }

    // When a field changed, the ZDO is replaced by a copy so the creature is made again
    // with the new values.
    private void ApplyOverrides(ZDO zdo)
    {
        var breeder = _breeders[zdo.GetPrefab()];
        var atParent = _birthAtParent.Value;

        // Non-short-circuit | makes all three Overrides run even when the first already changed
        // something. With BirthAtParent off, null is passed, so the offsets go back to the prefab
        // values only if they were set.
        bool changed =
            Override(zdo, s_maxCreaturesField,
                breeder.MaxCreatures.Value < 0 ? (int?)null : breeder.MaxCreatures.Value, breeder.Default) |
            Override(zdo, s_spawnOffsetField, atParent ? 0f : (float?)null, breeder.SpawnOffset) |
            Override(zdo, s_spawnOffsetMaxField, atParent ? 0f : (float?)null, breeder.SpawnOffsetMax);
        if (!changed) return;

        zdo.Set(s_hasFields, true);
        zdo.Set(s_hasProcreationFields, true);

        // Because the copy carries the new values, the next check finds nothing changed and
        // replaces nothing.
        var copy = Replace(zdo, zdo.GetPosition());
        Debug($"{breeder.Name} {zdo.m_uid}: breeding limit {zdo.GetInt(s_maxCreaturesField, breeder.Default)}, birth at parent {atParent}; replaced by {copy.m_uid}.");
    }

    // An unset ZDO field means the game uses the prefab value, so it can be either set
    // back to the default or left alone.
    private static bool Override(ZDO zdo, int key, int? wanted, int gameValue)
    {
        // Example with a game value of 6: wanted null and field unset returns false; wanted 4 with
        // 4 stored returns false; wanted null with 4 stored writes 6 and returns true.
        var set = zdo.GetInt(key, out var current);
        var value = wanted ?? gameValue;
        if (wanted == null && !set || set && current == value) return false;
        zdo.Set(key, value);
        return true;
    }

    private static bool Override(ZDO zdo, int key, float? wanted, float gameValue)
    {
        var set = zdo.GetFloat(key, out var current);
        var value = wanted ?? gameValue;
        if (wanted == null && !set || set && current == value) return false;
        zdo.Set(key, value);
        return true;
    }

    // A newborn whose mother is found is marked, so it is moved at most once.
    private void PlaceNewborn(ZDO baby)
    {
        // The spawn time is DateTime ticks, and 0 means none is stored. With NewbornSeconds 20, a
        // baby aged 25 s is skipped.
        var born = baby.GetLong(ZDOVars.s_spawnTime, 0);
        if (born == 0 || !baby.GetBool(ZDOVars.s_tamed) || baby.GetBool(s_placedField) ||
            (ZNet.instance.GetTime() - new DateTime(born)).TotalSeconds > _newbornSeconds.Value) return;

        var position = baby.GetPosition();
        var mothers = _parentsOf[baby.GetPrefab()];

        // The mother is the nearest tamed adult of a listed parent prefab within 4 m of the baby;
        // squared distances are compared against 16.
        var mother = _adults
            .Where(z => mothers.Contains(z.GetPrefab()) && z.GetBool(ZDOVars.s_tamed) &&
                        (z.GetPosition() - position).sqrMagnitude <= 4f * 4f)
            .OrderBy(z => (z.GetPosition() - position).sqrMagnitude)
            .FirstOrDefault();
        if (mother == null) return;

        var parentPosition = mother.GetPosition();
        // Example: a partner range of 2 becomes max(2, 3) + 5 = 8 m, compared as 64 squared.
        var range = Mathf.Max(_breeders[mother.GetPrefab()].PartnerRange, 3f) + 5f;
        var partner = _adults
            .Where(z => z != mother && z.GetPrefab() == mother.GetPrefab() && z.GetBool(ZDOVars.s_tamed) &&
                        (z.GetPosition() - parentPosition).sqrMagnitude <= range * range)
            .OrderBy(z => (z.GetPosition() - parentPosition).sqrMagnitude)
            .FirstOrDefault();

        // The mark is set before the partner test, so a baby with no partner is not retried. A
        // baby with no mother stays unmarked and is retried until it is too old.
        baby.Set(s_placedField, true);

        if (partner == null) return;

        // The spot is a random point 30–70 % of the way from mother to partner. It sits 0.5 m
        // above the higher parent.
        var spot = Vector3.Lerp(parentPosition, partner.GetPosition(), UnityEngine.Random.Range(0.3f, 0.7f));
        spot.y = Mathf.Max(parentPosition.y, partner.GetPosition().y) + 0.5f;

        // The placed mark set above is serialized into the new ZDO.
        var newZDO = Replace(baby, spot);
        Debug($"{ZNetScene.instance.GetPrefab(baby.GetPrefab()).name} {baby.m_uid} born at ({position.x:0}, {position.y:0}, {position.z:0}) moved between its parents to ({spot.x:0}, {spot.y:0}, {spot.z:0}) as {newZDO.m_uid}.");
    }

    // Copies the ZDO to a new one at the given position and destroys the old one.
    private static ZDO Replace(ZDO zdo, Vector3 position)
    {
        // The package is rewound to position 0 so Deserialize reads from its start.
        var package = new ZPackage();
        zdo.Serialize(package);
        package.SetPos(0);

        var copy = ZDOMan.instance.CreateNewZDO(position, zdo.GetPrefab());
        copy.Deserialize(package);
        copy.SetPosition(position);
        // The copy gets owner 0, and the old ZDO is owned by this session before DestroyZDO
        // removes it.
        copy.SetOwner(0L);

        zdo.SetOwnerInternal(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
        return copy;
    }

    private void Debug(string text)
    {
        if (_debugLog.Value) Logger.LogInfo(text);
    }

    /// <summary>
    /// Holds the prefab values captured in Resolve, plus the player's MaxCreatures entry.
    /// </summary>
    private sealed class Breeder
    {
        public string Name;
        public ConfigEntry<int> MaxCreatures;
        public int Default;
        public float SpawnOffset;
        public float SpawnOffsetMax;
        public float PartnerRange;
    }
}
