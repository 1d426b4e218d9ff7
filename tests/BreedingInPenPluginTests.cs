/*
 * Runs xUnit checks of what a user of the plug-in sees: the settings file, when checks run, which
 * prefabs count as breeders, how tamed breeders near players are swapped for copies that carry
 * breeding fields, and where tamed newborns end up. Each test builds objects through ZDOMan,
 * creates the plug-in with Load, then calls Frame, which moves the game clock and Time.deltaTime
 * forward together before calling the private Update. A replaced object shows up as an original
 * whose IsValid is false, and the new copy is found with At or at the end of m_objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

// The game's singletons are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own world with the host's player at the origin, a settings folder of its
// own, and the plug-in loaded and driven as the loader and the engine do.
public class BreedingInPenPluginTests : IDisposable
{
    /// <summary>
    /// Hashed names under which a copy's Procreation fields and the newborn flag are read back from
    /// the objects.
    /// </summary>
    private static readonly int s_maxCreatures = "Procreation.m_maxCreatures".GetStableHashCode();
    private static readonly int s_spawnOffset = "Procreation.m_spawnOffset".GetStableHashCode();
    private static readonly int s_spawnOffsetMax = "Procreation.m_spawnOffsetMax".GetStableHashCode();
    private static readonly int s_placed = "BreedingInPen_placed".GetStableHashCode();

    /// <summary>
    /// Paths.ConfigPath points here, so each test writes its own settings file, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _configPath = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Console output goes here, so the tests can assert on the plug-in's log lines.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    private readonly GameObject _lamb = new GameObject("Lamb");
    private readonly GameObject _sheep;

    public BreedingInPenPluginTests()
    {
        _lamb.AddComponent<Character>();
        _sheep = Adult("Sheep", _lamb);
        ZNetScene.instance = new ZNetScene { m_prefabs = { _sheep, _lamb } };
        // A fixed start time; newborn ages are set relative to it, and Frame moves it forward.
        ZNet.instance = new ZNet { m_time = new DateTime(2026, 1, 1) };
        ZDOMan.instance = new ZDOMan();
        Paths.ConfigPath = _configPath;
        Console.SetOut(_log);
    }

    public void Dispose() => Directory.Delete(_configPath, true);

    [Fact]
    public void SettingsFileIsWrittenWithDefaultsAndAUsersEditIsUsed()
    {
        // The first load writes the file with its defaults; the second load reads the edited value
        // back.
        Load();
        var file = Path.Combine(_configPath, "Tie.BreedingInPen.cfg");
        var text = File.ReadAllText(file);
        foreach (var line in new[] { "TickSeconds = 2", "DebugLog = False", "BirthAtParent = True", "BirthBetweenParents = True", "NewbornSeconds = 20" })
            Assert.Contains(line, text);

        // Lower-case false still reads back, because the stub's Convert.ChangeType parses booleans
        // without regard to case.
        File.WriteAllText(file, text.Replace("BirthBetweenParents = True", "BirthBetweenParents = false"));
        var plugin = Load();
        var (mother, baby) = Pen();
        Frame(plugin, 2f);
        // The mother is still replaced, but with BirthBetweenParents off the newborn is left where
        // it is.
        Assert.False(mother.IsValid());
        Assert.True(baby.IsValid());
    }

    [Fact]
    public void OnlyTheServerChecksAndOnlyOnceTheIntervalHasPassed()
    {
        var plugin = Load();
        var first = Spawn(_sheep, new Vector3(0, 0, 0), true);
        ZNet.instance.m_isServer = false;
        // As a client, nothing happens even after 10 s.
        Frame(plugin, 10f);
        Assert.True(first.IsValid());

        ZNet.instance.m_isServer = true;
        // Time spent as a client does not count toward the interval: nothing happens at 1.5 s, and
        // the check runs once the total reaches 2 s.
        Frame(plugin, 1.5f);
        Assert.True(first.IsValid());
        Frame(plugin, 0.5f);
        Assert.False(first.IsValid());

        // With TickSeconds at 0, the test expects the check on the second 0.25 s frame, not the
        // first.
        Setting(plugin, "General", "TickSeconds", 0f);
        var second = Spawn(_sheep, new Vector3(5, 0, 0), true);
        Frame(plugin, 0.25f);
        Assert.True(second.IsValid());
        Frame(plugin, 0.25f);
        Assert.False(second.IsValid());
    }

    [Fact]
    public void EveryTameableBreedingCharacterIsABreeder()
    {
        var plugin = Load();
        // Goat has no offspring but still counts; each of the other three lacks one component and
        // is expected to be left out.
        ZNetScene.instance.m_prefabs.AddRange(new[]
        {
            Adult("Goat", null), Adult("NoCharacter", null, typeof(Character)),
            Adult("NoTameable", null, typeof(Tameable)), Adult("NoView", null, typeof(ZNetView))
        });
        Frame(plugin, 2f);

        Assert.Contains("2 breeding creature(s): Goat, Sheep.", _log.ToString());
        var text = File.ReadAllText(Path.Combine(_configPath, "Tie.BreedingInPen.cfg"));
        // -1 is written for each breeder and means the game's own limit is kept, as the last part
        // of the next test shows.
        Assert.Contains("Goat = -1", text);
        Assert.Contains("Sheep = -1", text);
    }

    [Fact]
    public void TamedBreedersNearPlayersGetTheLimitAndBirthOffset()
    {
        // On a dedicated server only the peers count. Both stand by the same sheep.
        ZNet.instance.m_isDedicated = true;
        // Both peers are in zone 3, 3, since 200 / 64 rounds down to 3. The sheep must still be
        // copied only once, or At's Single would throw.
        ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(200, 0, 200) });
        ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(200, 0, 200) });
        var sheep = Spawn(_sheep, new Vector3(200, 0, 200), true);
        var untamed = Spawn(_sheep, new Vector3(201, 0, 200), false);
        // On a dedicated server the host's origin doesn't count, so this sheep is expected to
        // stay.
        var atHost = Spawn(_sheep, new Vector3(0, 0, 0), true);
        var plugin = Load();

        Frame(plugin, 2f);
        Assert.False(sheep.IsValid());
        var copy = At(200);
        // With the defaults, MaxCreatures -1 stores no limit, and BirthAtParent stores both
        // offsets as 0; the default of 9 proves the offsets are really stored.
        Assert.False(copy.GetInt(s_maxCreatures, out _));
        Assert.Equal(0f, copy.GetFloat(s_spawnOffset, 9f));
        Assert.Equal(0f, copy.GetFloat(s_spawnOffsetMax, 9f));
        Assert.True(copy.GetBool("HasFields".GetStableHashCode()) && copy.GetBool("HasFieldsProcreation".GetStableHashCode()));
        Assert.True(untamed.IsValid() && !untamed.GetFloat(s_spawnOffset, out _));
        Assert.True(atHost.IsValid());

        // From here on each replacement is logged.
        Setting(plugin, "General", "DebugLog", true);
        // Each setting change makes the next check replace the existing copy, this time with a
        // limit of 5.
        Setting(plugin, "MaxCreatures", "Sheep", 5);
        Frame(plugin, 2f);
        Assert.False(copy.IsValid());
        Assert.Equal(5, At(200).GetInt(s_maxCreatures));

        // Back to the game's values.
        Setting(plugin, "MaxCreatures", "Sheep", -1);
        // With -1 and BirthAtParent off, the copy gets the prefab component's own values of 4, 1
        // and 2, stored explicitly.
        Setting(plugin, "Pen", "BirthAtParent", false);
        Frame(plugin, 2f);
        Assert.Equal(4, At(200).GetInt(s_maxCreatures));
        Assert.Equal(1f, At(200).GetFloat(s_spawnOffset));
        Assert.Equal(2f, At(200).GetFloat(s_spawnOffsetMax));
        // One replacement is logged at each of the two checks after DebugLog was turned on;
        // splitting on the phrase gives one more piece than matches.
        Assert.Equal(2, _log.ToString().Split("replaced by").Length - 1);
    }

    [Fact]
    public void TamedNewbornMovesOnceBetweenMotherAndNearestPartner()
    {
        var plugin = Load();
        var (mother, baby) = Pen();
        // This sheep is 7 m from the mother, farther than the pen's partner at about 6.1 m, so it
        // is not the nearest partner.
        Spawn(_sheep, new Vector3(0, 0, 7), true);
        // Near only the sheep at x 40, far from any pair: it gets the placed flag but stays at x
        // 41.
        var lone = Newborn(new Vector3(41, 0, 0), 0);
        Spawn(_sheep, new Vector3(40, 0, 0), true);
        // At 30 s old, past the default NewbornSeconds of 20, it is neither moved nor flagged.
        var old = Newborn(new Vector3(1, 0, -1), 30);

        Frame(plugin, 2f);
        Assert.False(baby.IsValid());
        // The newborn is moved by replacing it, so the moved lamb is the newest object.
        var moved = ZDOMan.instance.m_objects.Last();
        Assert.Equal(_lamb.name.GetStableHashCode(), moved.GetPrefab());
        // Expected on the line from the mother at x 0 to the partner at x 6: 3 ± 1.2.
        Assert.InRange(moved.GetPosition().x, 1.8f, 4.2f);
        Assert.Equal(0f, moved.GetPosition().z);
        Assert.Equal(1.5f, moved.GetPosition().y);
        Assert.True(moved.GetBool(s_placed));
        Assert.True(lone.IsValid() && lone.GetBool(s_placed) && lone.GetPosition().x == 41f);
        Assert.True(old.IsValid() && !old.GetBool(s_placed));

        // The placed flag keeps a second check from moving it again.
        Frame(plugin, 2f);
        Assert.True(moved.IsValid());
    }

    // The mother at the origin with a newborn beside her, and her partner 6 m away, 1 m higher.
    private (ZDO mother, ZDO baby) Pen()
    {
        var mother = Spawn(_sheep, new Vector3(0, 0, 0), true);
        Spawn(_sheep, new Vector3(6, 1, 0), true);
        return (mother, Newborn(new Vector3(1, 0, 1), 0));
    }

    private ZDO Newborn(Vector3 position, int secondsOld)
    {
        var baby = Spawn(_lamb, position, true);
        baby.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().AddSeconds(-secondsOld).Ticks);
        return baby;
    }

    /// <summary>
    /// Single throws unless exactly one sheep is at that x; the original is gone from m_objects, so
    /// this is the copy.
    /// </summary>
    private ZDO At(float x) =>
        ZDOMan.instance.m_objects.Single(z => z.GetPrefab() == _sheep.name.GetStableHashCode() && z.GetPosition().x == x);

    /// <summary>
    /// without drops one component, to build a prefab that lacks it.
    /// </summary>
    private static GameObject Adult(string name, GameObject baby, Type without = null)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<Procreation>().m_offspring = baby;
        if (without != typeof(Character)) prefab.AddComponent<Character>();
        if (without != typeof(Tameable)) prefab.AddComponent<Tameable>();
        if (without != typeof(ZNetView)) prefab.AddComponent<ZNetView>();
        return prefab;
    }

    private static ZDO Spawn(GameObject prefab, Vector3 position, bool tamed)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.Set(ZDOVars.s_tamed, tamed);
        return zdo;
    }

    private static BreedingInPenPlugin Load() => new GameObject("BepInEx_Manager").AddComponent<BreedingInPenPlugin>();

    /// <summary>
    /// Bind returns the plug-in's existing entry for the same section, key and type, so this
    /// changes the live setting; for an unknown key it adds a new entry.
    /// </summary>
    private static void Setting<T>(BreedingInPenPlugin plugin, string section, string key, T value) =>
        plugin.Config.Bind(section, key, value, "").Value = value;

    // One engine frame of the given length.
    private static void Frame(BreedingInPenPlugin plugin, float seconds)
    {
        Time.deltaTime = seconds;
        ZNet.instance.m_time = ZNet.instance.m_time.AddSeconds(seconds);
        // Update is non-public, hence the NonPublic reflection lookup.
        typeof(BreedingInPenPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }
}
