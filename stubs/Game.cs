// Stand-in for the game's server code: only the members that the plug-in and the example's host
// call. Stored values, copies and the sector search do real work; networking and the creatures'
// own behaviour are not here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensions
{
    // FNV-1a, so a name gives the same hash on every run (string.GetHashCode does not).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZNetPeer
{
    public Vector3 m_refPos;

    public Vector3 GetRefPos() => m_refPos;
}

public class SimulationDistance
{
    // Only the near area is kept: FindSectorObjects has no far ring here.
    public SimulationDistance(int near, int far, bool isClassic)
    {
        NearSimulationDistance = near;
        IsClassic = isClassic;
    }

    public int NearSimulationDistance { get; }
    public bool IsClassic { get; }
}

// The host sets these fields and advances m_time.
public class ZNet
{
    public static ZNet instance;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;
    public DateTime m_time;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public Vector3 GetReferencePosition() => m_referencePosition;
    // One zone around each player.
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(1, 0, false);
    public DateTime GetTime() => m_time;
}

public struct Vector2i
{
    public int x;
    public int y;
}

public static class ZoneSystem
{
    // Zones are 64 m squares on x and z.
    public static Vector2i GetZone(Vector3 position) =>
        new Vector2i { x = (int)Math.Floor(position.x / 64f), y = (int)Math.Floor(position.z / 64f) };
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    // DateTime ticks.
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

// Holds the values in order; SetPos(0) rewinds it for reading.
public class ZPackage
{
    private readonly List<object> _items = new List<object>();
    private int _pos;

    public void SetPos(int pos) => _pos = pos;
    internal void Write(object item) => _items.Add(item);
    internal object Read() => _items[_pos++];
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    internal bool m_valid = true;
    private readonly int _prefab;
    private Vector3 _position;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        _prefab = prefab;
        _position = position;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public void SetOwner(long owner) => m_owner = owner;
    public void SetOwnerInternal(long owner) => m_owner = owner;

    public bool GetBool(int key, bool defaultValue = false) => Get(key, out bool value) ? value : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => Get(key, out int value) ? value : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, out float value) ? value : defaultValue;
    public long GetLong(int key, long defaultValue = 0L) => Get(key, out long value) ? value : defaultValue;
    public bool GetInt(int key, out int value) => Get(key, out value);
    public bool GetFloat(int key, out float value) => Get(key, out value);

    public void Set(int key, bool value) => _values[key] = value;
    public void Set(int key, int value) => _values[key] = value;
    public void Set(int key, float value) => _values[key] = value;
    public void Set(int key, long value) => _values[key] = value;

    public void Serialize(ZPackage package)
    {
        package.Write(_values.Count);
        foreach (var pair in _values) package.Write(pair);
    }

    public void Deserialize(ZPackage package)
    {
        for (var count = (int)package.Read(); count > 0; count--)
        {
            var pair = (KeyValuePair<int, object>)package.Read();
            _values[pair.Key] = pair.Value;
        }
    }

    private bool Get<T>(int key, out T value)
    {
        var found = _values.TryGetValue(key, out var stored) && stored is T;
        value = found ? (T)stored : default;
        return found;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);

    // Every object in the world, in the order it was made.
    public readonly List<ZDO> m_objects = new List<ZDO>();
    private uint _nextID;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID { UserID = s_sessionID, ID = ++_nextID }, prefab, position);
        m_objects.Add(zdo);
        return zdo;
    }

    // The values stay readable after the object is gone.
    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo);
    }

    // Appends the objects whose zone lies within the near distance, in zones, of the given zone.
    // m_objects holds only live objects, since DestroyZDO takes them out.
    public void FindSectorObjects(Vector2i zone, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        var near = area.NearSimulationDistance;
        sectorObjects.AddRange(m_objects.Where(zdo =>
        {
            var at = ZoneSystem.GetZone(zdo.GetPosition());
            return Math.Abs(at.x - zone.x) <= near && Math.Abs(at.y - zone.y) <= near;
        }));
    }
}

public class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_spawnOffset = 1f;
    public float m_spawnOffsetMax = 2f;
    public GameObject m_offspring;
}

public class Character : MonoBehaviour { }

public class Tameable : MonoBehaviour { }

public class ZNetView : MonoBehaviour { }
