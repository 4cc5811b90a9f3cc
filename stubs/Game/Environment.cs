// Stand-in for the game's environments (weather and time of day: EnvMan, EnvSetup, EnvEntry), the
// world generator's biome lookup, the lasting world events that force an environment, and the
// mist, the depth camera and the reflection update: fields the plug-ins read and write, plain bodies.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One weather: its colours, light, fog and aurora by time of day, and its particle systems.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public GameObject[] m_psystems = new GameObject[0];
    public float m_sunAngle = 60f;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public Color m_sunColorNight = Color.black, m_sunColorDay = Color.white, m_sunColorMorning = Color.white, m_sunColorEvening = Color.white;
    public Color m_fogColorNight = Color.black, m_fogColorDay = Color.white, m_fogColorMorning = Color.white, m_fogColorEvening = Color.white;
    public Color m_fogColorSunNight = Color.black, m_fogColorSunDay = Color.white, m_fogColorSunMorning = Color.white, m_fogColorSunEvening = Color.white;
    public float m_fogDensityNight = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityEvening = 0.01f;
    public Color m_ambColorNight = Color.black, m_ambColorDay = Color.white;
    public float m_auroraIntensityDay, m_auroraIntensityEvening, m_auroraIntensityMorning, m_auroraIntensityNight;
    public Texture m_auroraGradientTexture;
}

/// <summary>A weather a biome may have, with its weight in the pick; an override entry replaces the pick in its region.</summary>
public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

/// <summary>The weathers of one biome.</summary>
public class BiomeEnvSetup
{
    public string m_biome = "";
    public List<EnvEntry> m_environments = new();
}

/// <summary>The time of day and the weather.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public MeshRenderer m_clouds, m_rainClouds, m_rainCloudsDownside;
    public List<EnvSetup> m_environments = new();
    public List<BiomeEnvSetup> m_biomes = new();
    /// <summary>Seconds one weather lasts.</summary>
    public long m_environmentDuration = 600;
    public long m_dayLengthSec = 1200;
    public float m_sunHorizonTransitionH = 0.08f, m_sunHorizonTransitionL = 0.02f;
    EnvSetup m_currentEnv;
    GameObject[] m_currentPSystems;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The part of the day gone by (0 and 1 midnight, 0.5 noon), from the session's time.</summary>
    public float GetDayFraction() => ZNet.instance == null ? 0.5f : (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>Makes the weather current, its particle systems replacing the last one's.</summary>
    public void SetEnvironment(EnvSetup env)
    {
        foreach (GameObject system in m_currentPSystems ?? new GameObject[0]) Destroy(system);
        m_currentEnv = env;
        m_currentPSystems = System.Array.ConvertAll(env?.m_psystems ?? new GameObject[0], prefab => Instantiate(prefab, transform));
    }

    public List<EnvEntry> GetAvailableEnvironments(WorldGenerator.BiomeSector sector) => m_biomes.Find(b => b.m_biome == sector.m_biome)?.m_environments;
}

/// <summary>Says which biome a place is in. The stand-in world is one sector.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>An area of another biome inside a sector; it may force a weather.</summary>
    public class AltBiome
    {
        public string m_forceEnvironment = "";
    }

    public class BiomeSector
    {
        public string m_biome = "Meadows";
        public List<AltBiome> AltBiomes = new();
    }

    public BiomeSector m_sector = new();

    public BiomeSector GetBiomeSector(Vector3 point, bool distant) => m_sector;
    public static bool IsAshlands(float x, float z) => instance?.GetBiomeSector(new Vector3(x, 0f, z), false).m_biome == "AshLands";
    public static bool IsDeepnorth(float x, float z) => instance?.GetBiomeSector(new Vector3(x, 0f, z), false).m_biome == "DeepNorth";
}

/// <summary>World events that last and may force a weather within their radius.</summary>
public class PersistentEventSystem : MonoBehaviour
{
    public class PersistentEvent
    {
        public string m_environment = "";
        public string GetEnvironmentOverride(Vector3 point) => m_environment;
    }

    public class ActiveEvent
    {
        public Vector3 position;
        public float radius;
        public PersistentEvent Source;
    }

    public class ActiveEvents
    {
        public List<ActiveEvent> list = new();
    }

    public static PersistentEventSystem instance;
    public ActiveEvents m_activePersistentEvents = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The mist particles around the camera.</summary>
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Renders the scene's depth from above the camera into a texture (for the weather's occlusion).</summary>
public class DepthCamera : MonoBehaviour
{
    public Shader m_depthShader;
    public RenderTexture m_texture;
    /// <summary>How far above its target the depth is taken.</summary>
    public float m_offset = 50f;
}

/// <summary>Keeps the scene's reflection probe up to date.</summary>
public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;
    public ReflectionProbe m_probe1;
    /// <summary>How far above the camera the probe sits.</summary>
    public float m_reflectionHeight = 5f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
