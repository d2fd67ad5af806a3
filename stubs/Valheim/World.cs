// Stand-in for the game's world (ZNet, ZNetScene, ZNetView, ZDO, ZoneSystem, EnvMan, WorldGenerator, Heightmap,
// ObjectDB): one small single-player world in which this machine owns every ZDO. Not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    internal readonly long UserID;

    public uint ID { get; }

    internal ZDOID(long userId, uint id)
    {
        UserID = userId;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    // The one peer of this single-player world.
    private const long LocalUser = 1;
    private static uint lastId;

    public ZDOID m_uid = new ZDOID(LocalUser, ++lastId);

    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => floats[hash] = value;
    internal void Set(int hash, int value) => ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO();
    }

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;
    // Single player: this machine owns every object it has.
    public bool IsOwner() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    internal readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go) => DestroyImmediate(go);
}

public class ZoneSystem : MonoBehaviour
{
    private const float Top = 2000f;
    private static readonly int TerrainMask = LayerMask.GetMask("terrain");
    private static readonly int SolidMask = LayerMask.GetMask("terrain", "static_solid", "piece", "vehicle");

    public static ZoneSystem instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGroundHeight(Vector3 p, out float height) => Down(p, TerrainMask, out height);

    // The top of whatever is solid there: terrain, or a piece standing on it.
    public bool GetSolidHeight(Vector3 p, out float height) => Down(p, SolidMask, out height);

    private static bool Down(Vector3 p, int mask, out float height)
    {
        bool hit = Physics.Raycast(new Vector3(p.x, Top, p.z), Vector3.down, out RaycastHit info, Top * 2f, mask);
        height = hit ? info.point.y : 0f;
        return hit;
    }
}

public class EnvSetup
{
    public string m_name;
    public bool m_isWet;
    internal float m_windIntensity;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    internal readonly List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windIntensity = 0.3f },
        new EnvSetup { m_name = "Rain", m_isWet = true, m_windIntensity = 0.6f },
    };
    // The weather's own wind blows toward this compass bearing.
    internal float m_windBearing = 45f;

    private EnvSetup m_current;
    private bool m_debugWind;
    private float m_debugAngle;
    private float m_debugIntensity;

    private void Awake()
    {
        instance = this;
        m_current = m_environments[0];
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void SetEnvironment(string name) => m_current = m_environments.Find(e => e.m_name == name) ?? m_current;

    public EnvSetup GetCurrentEnvironment() => m_current;

    public Vector3 GetWindDir() => Quaternion.Euler(0f, m_debugWind ? m_debugAngle : m_windBearing, 0f) * Vector3.forward;

    public float GetWindIntensity() => m_debugWind ? m_debugIntensity : m_current.m_windIntensity;

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugAngle = angle;
        m_debugIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // One biome everywhere in this small world.
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    internal readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}
