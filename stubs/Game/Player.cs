// Stand-in for the game's characters, the local player (and its teleport), skills, status effects
// and the message display: fields the plug-ins read and write, plain bodies for the patched methods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Interiors (dungeons) are built this high above the world.</summary>
    public const float InteriorHeight = 3000f;
    public SEMan m_seman = new();

    public static bool InInterior(Vector3 position) => position.y > InteriorHeight;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();

    public float m_maxCarryWeight = 300f;
    public int m_comfortLevel;
    public Dictionary<string, string> m_customData = new();
    public Skills m_skills;
    /// <summary>In build mode, with a piece to place.</summary>
    public bool m_placementMode;
    GameObject m_placementMarkerInstance;
    bool m_teleporting, m_teleportArrived;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot = Quaternion.identity;

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_players.Add(this);
        m_skills = new Skills { m_player = this };
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The local player has entered the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_localPlayer = this;

    /// <summary>The local player has come back after dying.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn() => m_localPlayer = this;

    public Skills GetSkills() => m_skills;
    public bool InPlaceMode() => m_placementMode;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>Starts a teleport to the place given; false while one is under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportArrived = false;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void Update() => UpdateTeleport(Time.deltaTime);

    /// <summary>A teleport in three steps, one per call at most: 2 s for the loading screen to cover
    /// the game; then the player is moved to the target; then, once the area there is loaded, the
    /// teleport ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        if (!m_teleportArrived)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleportArrived = true;
        }
        else if (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(transform.position)) m_teleporting = false;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => MessageHud.instance?.ShowMessage(type, msg);
}

public class Skills
{
    public enum SkillType { None, Swords, Axes, Bows, Run, Swim }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Dictionary<SkillType, Skill> m_skillData = new();
    public Player m_player;

    /// <summary>On death: every skill loses the given share of its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_time;
    public float m_ttl;
    public int NameHash() => SEMan.Hash(name);
}

public class SEMan
{
    public static readonly int s_statusEffectResting = Hash("Resting");
    readonly List<StatusEffect> m_statusEffects = new();

    /// <summary>A hash that is the same in every run, unlike string.GetHashCode.</summary>
    public static int Hash(string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        m_statusEffects.Add(effect);
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e.NameHash() == nameHash);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>The messages shown, oldest first.</summary>
    public readonly List<(MessageType Type, string Text)> m_shown = new();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_shown.Add((type, Localization.instance.Localize(text)));
}
