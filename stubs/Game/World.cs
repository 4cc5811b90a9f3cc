// Stand-in for the game's networked world records (ZDOID, ZDO, ZDOMan), the network views and
// scene that tie them to objects (ZNetView, ZNetScene), zones, terrain (Heightmap, TerrainComp),
// grass (InstanceRenderer) and the scene object kinds that the plug-ins tell apart: fields the
// plug-ins read and write, plain bodies. Nothing goes over a network: every record is local.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The id of a world record: the session that created it and a number.</summary>
public readonly struct ZDOID(long userID, uint id) : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; } = userID;
    public uint ID { get; } = id;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

/// <summary>A networked record of one object: position, rotation, prefab, named strings and links to other records.</summary>
public class ZDO(ZDOID uid, Vector3 position)
{
    public ZDOID m_uid = uid;
    public bool Persistent = true;
    /// <summary>Goes up with every change of the record's data.</summary>
    public uint DataRevision;
    Vector3 m_position = position;
    Quaternion m_rotation = Quaternion.identity;
    int m_prefab;
    readonly Dictionary<string, string> m_strings = new();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    public void Set(string name, string value) { m_strings[name] = value; DataRevision++; }
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[type] = target; DataRevision++; }
}

/// <summary>How far around a zone objects are looked up: zones within Area, and distant ones within DistantArea.</summary>
public readonly struct SimulationDistance(int area, int distantArea, bool distantOnly)
{
    public readonly int Area = area;
    public readonly int DistantArea = distantArea;
    public readonly bool DistantOnly = distantOnly;
}

/// <summary>The world's records, created by ZNet for its session.</summary>
public class ZDOMan(long sessionID)
{
    public static ZDOMan instance;
    /// <summary>The prefabs whose records are portals (a portal adds its own as it wakes).</summary>
    public readonly HashSet<int> m_portalPrefabs = new();
    /// <summary>The records asked of the server, oldest first.</summary>
    public readonly List<ZDOID> m_requested = new();
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    uint m_nextUid = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new(new ZDOID(sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>Asks the server for a record this machine lacks; nothing answers.</summary>
    public void RequestZDO(ZDOID id) => m_requested.Add(id);
    public List<ZDO> GetPortalList() => new List<ZDO>(m_objectsByID.Values).FindAll(zdo => m_portalPrefabs.Contains(zdo.GetPrefab()));

    /// <summary>Adds the records in the zones around the given one (Chebyshev distance up to Area) to objects.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> objects, List<ZDO> distantObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int ring = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (ring <= distance.Area && !distance.DistantOnly) objects.Add(zdo);
            else if (ring <= distance.DistantArea) distantObjects?.Add(zdo);
        }
    }
}

public struct Vector2i(int x, int y)
{
    public int x = x;
    public int y = y;
}

public static class ZoneSystem
{
    public const float ZoneSize = 64f;
    /// <summary>The zone a point lies in; zone (0, 0) is centred on the origin.</summary>
    public static Vector2i GetZone(Vector3 point)
        => new(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
}

/// <summary>Ties an object to its world record: on waking it gets a new record at its position.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    List<SoftReferenceableAssets.IReferenceCounted> m_heldReferences = new();

    private void Awake()
    {
        if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabHash(gameObject.name));
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.m_instances.Add(this);
    }

    private void OnDestroy() => ZNetScene.instance?.m_instances.Remove(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

/// <summary>The prefabs that records can name, and the objects of the records loaded now.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public readonly List<ZNetView> m_instances = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A prefab's number: its name without "(Clone)", hashed the same way in every run.</summary>
    public static int GetPrefabHash(string name) => SEMan.Hash(name.Replace("(Clone)", ""));
    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab && GetPrefabHash(prefab.name) == hash);
    public int NrOfInstances() => m_instances.Count;
    /// <summary>Whether the zones around a point are loaded: the stand-in world is always loaded.</summary>
    public bool IsAreaReady(Vector3 point) => true;
}

namespace SoftReferenceableAssets
{
    /// <summary>An asset that is loaded while something holds a reference to it.</summary>
    public interface IReferenceCounted { }

    /// <summary>Keeps the assets an object uses loaded.</summary>
    public class ReferenceHolder : MonoBehaviour
    {
        List<IReferenceCounted> m_heldReferences = new();
    }
}

/// <summary>A piece of terrain.</summary>
public class Heightmap : MonoBehaviour
{
    /// <summary>The heightmaps that rebuild in LateUpdate.</summary>
    static List<Heightmap> s_heightmaps = new();
    /// <summary>Non-zero while the terrain has changes to rebuild.</summary>
    public int m_doLateUpdate;
    public bool IsDistantLod { get; set; }

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
}

/// <summary>The record of changes made to the terrain of a zone.</summary>
public class TerrainComp : MonoBehaviour { }

/// <summary>Draws many copies of one mesh (grass).</summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public UnityEngine.Rendering.ShadowCastingMode m_shadowCasting;
    Matrix4x4[] m_instances = new Matrix4x4[0];
    int m_instanceCount;
}

/// <summary>A building piece that wears and breaks.</summary>
public class WearNTear : MonoBehaviour { }

/// <summary>Destroys its object after a time.</summary>
public class TimedDestruction : MonoBehaviour
{
    public bool m_triggerOnAwake;
}

public class Ragdoll : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class RandomFlyingBird : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
