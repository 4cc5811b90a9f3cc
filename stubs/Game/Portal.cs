// Stand-in for the game's portals (TeleportWorld and its trigger), effect lists and the build
// guides (CircleProjector, StationExtension): fields the plug-ins read and write, plain bodies
// for the patched methods. Two portals are linked when their records point at each other; a
// portal links with an unlinked one that has the same tag.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    /// <summary>The effect shown while the portal has a destination.</summary>
    public GameObject m_target_found;
    /// <summary>The colour of the runes while the portal has a destination.</summary>
    public Color m_colorTargetfound = new(1f, 0.45f, 0.1f, 1f);
    /// <summary>Played when the portal is linked.</summary>
    public EffectList m_connected = new();
    /// <summary>How far in front of the exit portal a traveller comes out.</summary>
    public float m_exitDistance = 1f;
    ZNetView m_nview;

    /// <summary>Finds the portal's record and counts its prefab as a portal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview?.GetZDO();
        if (zdo != null) ZDOMan.instance?.m_portalPrefabs.Add(zdo.GetPrefab());
    }

    private void Update() => UpdatePortal();

    /// <summary>The periodic update: an unlinked portal links with an unlinked one of the same tag; the
    /// destination effect shows while there is a destination.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null || ZDOMan.instance == null) return;
        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None)
        {
            string tag = GetText();
            ZDO match = ZDOMan.instance.GetPortalList().Find(other => other != zdo && other.GetString("tag") == tag
                && other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None);
            if (match != null) Connect(match);
        }
        if (m_target_found) m_target_found.SetActive(TargetFound());
    }

    /// <summary>Links this portal and the other one, each record pointing at the other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Connect(ZDO other)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
        other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
        m_connected.Create(transform.position, transform.rotation);
    }

    public bool TargetFound() => GetTarget() != null;
    ZDO GetTarget() => ZDOMan.instance?.GetZDO(m_nview?.GetZDO()?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) ?? ZDOID.None);

    public string GetText() => m_nview?.GetZDO()?.GetString("tag") ?? "";

    /// <summary>Gives the portal a new tag; a different tag ends its link (both ends).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        ZDO zdo = m_nview?.GetZDO();
        if (zdo == null || GetText() == text) return;
        GetTarget()?.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        zdo.Set("tag", text);
    }

    /// <summary>A player entered the portal: sends them to the exit, in front of the linked portal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = GetTarget();
        if (target == null || player == null) return;
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance, rotation, true);
    }
}

/// <summary>The trigger volume a player enters to use a portal.</summary>
public class TeleportWorldTrigger : MonoBehaviour { }

/// <summary>Effects spawned together (particles, sounds).</summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns a copy of each effect at the place given.</summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        List<GameObject> made = new();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect?.m_prefab) made.Add(Object.Instantiate(effect.m_prefab, position, rotation));
        return made.ToArray();
    }
}

/// <summary>The build guide that marks a circle (a station's range) with segments.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    readonly List<GameObject> m_segments = new();

    /// <summary>Places the segments on the circle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!m_prefab) return;
        for (int i = 0; i < m_nrOfSegments; i++)
        {
            float angle = i * 2f * Mathf.PI / m_nrOfSegments;
            GameObject segment = Instantiate(m_prefab, transform);
            segment.transform.localPosition = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * m_radius;
            m_segments.Add(segment);
        }
    }
}

/// <summary>A crafting station's extension, which shows a line to its station while building.</summary>
public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
    /// <summary>The line stays shown rather than shown while building.</summary>
    public bool m_continousConnection;
    GameObject m_connection;

    /// <summary>Shows the line from this extension to the station at targetPos.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartConnectionEffect(Vector3 targetPos, float timeout = 1f)
    {
        Vector3 start = transform.position, line = targetPos - start;
        if (!m_connection) m_connection = m_connectionPrefab ? Instantiate(m_connectionPrefab) : new GameObject("connection");
        m_connection.transform.position = start;
        if (line != Vector3.zero) m_connection.transform.rotation = Quaternion.LookRotation(line);
        m_connection.transform.localScale = new Vector3(1f, 1f, line.magnitude);
    }
}
