// The host's part, as the game and the loader do it: a small world, the plug-in loaded from
// BepInEx/config under the working directory, and a few seconds of the engine's frames.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

// Offspring prefabs get only a Character; Adult below points each breeder's m_offspring at one of
// them.
var lamb = new GameObject("Lamb");
lamb.AddComponent<Character>();
var kid = new GameObject("Kid");
kid.AddComponent<Character>();
var sheep = Adult("Sheep", lamb, true);
var goat = Adult("Goat", kid, true);
// Built with no offspring and no Tameable, so the run shows how such a breeding prefab is treated.
var boar = Adult("WildBoar", null, false);
// The output loop finds each object's prefab here by the stable hash of its name.
ZNetScene.instance = new ZNetScene { m_prefabs = { sheep, lamb, goat, kid, boar } };

// The host's own player stands in the pen, and one peer is far away.
var now = DateTime.Now;
// The host's reference position stays at the origin. The peer's 500 / 64 rounds down to zone 7, 7,
// the same zone as the goats at 498 and 502.
ZNet.instance = new ZNet { m_time = now, m_peers = { new ZNetPeer { m_refPos = new Vector3(500, 0, 500) } } };
ZDOMan.instance = new ZDOMan();
Spawn(sheep, -3, 0, true);
Spawn(sheep, 3, 0, true);
// A lamb with a spawn time of now, so it is a newborn next to the two tamed sheep 6 m apart.
Spawn(lamb, -2, 1, true).Set(ZDOVars.s_spawnTime, now.Ticks);
Spawn(sheep, 0, 5, false);
Spawn(goat, 498, 500, true);
Spawn(goat, 502, 500, true);

// Set before the plug-in is created, since BaseUnityPlugin's constructor builds the settings path
// from it.
Paths.ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
Console.WriteLine($"Settings: {Path.Combine(Paths.ConfigPath, BreedingInPenPlugin.Guid + ".cfg")}");
var plugin = new GameObject("BepInEx_Manager").AddComponent<BreedingInPenPlugin>();

// Five seconds at 50 frames a second.
var update = typeof(BreedingInPenPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
// 250 frames of 0.02 s each; with the default TickSeconds of 2, the plug-in has time for about two
// checks.
for (var frame = 0; frame < 250; frame++)
{
    Time.deltaTime = 0.02f;
    ZNet.instance.m_time = ZNet.instance.m_time.AddSeconds(Time.deltaTime);
    // Update is non-public, hence the NonPublic lookup above.
    update.Invoke(plugin, null);
}

// Replaced objects leave this list, so it shows only what remains, with any copies at the end.
foreach (var zdo in ZDOMan.instance.m_objects)
{
    var p = zdo.GetPosition();
    // "none" means no limit was stored on the object.
    var limit = zdo.GetInt(Key("Procreation.m_maxCreatures"), out var max) ? $"{max}" : "none";
    var offset = zdo.GetFloat(Key("Procreation.m_spawnOffset"), out var min)
        ? $"{min}-{zdo.GetFloat(Key("Procreation.m_spawnOffsetMax"))} m"
        : "none";
    Console.WriteLine($"{ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name} {zdo.m_uid} at ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}): " +
                      $"tamed {zdo.GetBool(ZDOVars.s_tamed)}, breeding limit {limit}, spawn offset {offset}, placed {zdo.GetBool(Key("BreedingInPen_placed"))}");
}

static int Key(string name) => name.GetStableHashCode();

static GameObject Adult(string name, GameObject baby, bool tameable)
{
    var prefab = new GameObject(name);
    prefab.AddComponent<Procreation>().m_offspring = baby;
    prefab.AddComponent<Character>();
    if (tameable) prefab.AddComponent<Tameable>();
    prefab.AddComponent<ZNetView>();
    return prefab;
}

static ZDO Spawn(GameObject prefab, float x, float z, bool tamed)
{
    var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z), prefab.name.GetStableHashCode());
    zdo.Set(ZDOVars.s_tamed, tamed);
    return zdo;
}
