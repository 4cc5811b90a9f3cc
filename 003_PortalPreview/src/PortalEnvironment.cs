/*
 * Snapshots Valheim's global render state so it can be swapped in and restored. ReadFromScene
 * copies the fog, ambient, probe, reflection, skybox and sun settings from RenderSettings, plus
 * the shader globals named in the three static lists, into fields. Apply writes those same values
 * back. Vectors, Floats and Textures are index-aligned with VectorNames, FloatNames and
 * TextureNames, so slot i of each array holds the global with name i. Callers can read the current
 * scene, clone the result, change single globals by name, and apply either copy later.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace PortalPreview;

/// <summary>A copy of Valheim's renderer environment: sky, sun, fog, ambient probe,
/// reflections and the shader globals listed below. Applying it writes the copy back
/// into the scene.</summary>
internal sealed class PortalEnvironment
{
    // Vectors, strengths and atlases Valheim mutates at runtime.
    internal static readonly string[] VectorNames =
    {
        "_SunDir", "_SkyboxSunDir", "_SunFogColor", "_SunColor", "_AmbientColor", "_CloudOffset",
    };

    internal static readonly string[] FloatNames =
    {
        "_Wet", "_Rain", "_AuroraStrength", "_AuroraGradientBlend",
        "_SnowGlintSize", "_SnowGlintDensity", "_SnowGlintStrength", "_SnowGlintNoiseDensity",
        "_SnowGlintNoiseAmount", "_SnowGlintViewAmount", "_SnowGlintTimeAmount",
    };

    internal static readonly string[] TextureNames =
    {
        "_AuroraGradientCurrent", "_AuroraGradientNext", "_SnowGlintOffsetNoise",
    };

    internal bool Fog;
    internal FogMode FogMode;
    internal Color FogColor;
    internal float FogDensity;
    internal float FogStart;
    internal float FogEnd;
    internal Rendering.AmbientMode AmbientMode;
    internal Color AmbientLight;
    internal Color AmbientSky;
    internal Color AmbientEquator;
    internal Color AmbientGround;
    internal float AmbientIntensity;
    internal float ReflectionIntensity;
    internal Rendering.SphericalHarmonicsL2 Probe;
    internal Rendering.DefaultReflectionMode ReflectionMode;
    internal Texture Reflection;
    internal Material Skybox;
    internal Light Sun;
    /// <summary>
    /// Sized from the name lists so that the read and write loops can pair Vectors[i] with
    /// VectorNames[i]. The same applies to Floats and Textures.
    /// </summary>
    internal Vector4[] Vectors = new Vector4[VectorNames.Length];
    internal float[] Floats = new float[FloatNames.Length];
    internal Texture[] Textures = new Texture[TextureNames.Length];

    /// <summary>
    /// Fills a new instance from the live scene and returns it.
    /// </summary>
    internal static PortalEnvironment ReadCurrent() => new PortalEnvironment().ReadFromScene();

    internal PortalEnvironment Clone()
    {
        // MemberwiseClone is shallow, so the three arrays are replaced with their own copies. A
        // Set* call on the copy then leaves the original untouched. Skybox, Sun, Reflection and
        // the texture elements are still shared references, so mutating that material or light
        // affects both instances.
        var copy = (PortalEnvironment)MemberwiseClone();
        copy.Vectors = (Vector4[])Vectors.Clone();
        copy.Floats = (float[])Floats.Clone();
        copy.Textures = (Texture[])Textures.Clone();
        return copy;
    }

    /// <summary>
    /// Array.IndexOf matches the name exactly. A name that is not in VectorNames gives -1, and the
    /// array write throws IndexOutOfRangeException. SetFloat and SetTexture behave the same way
    /// with their own lists.
    /// </summary>
    internal void SetVector(string name, Vector4 value) =>
        Vectors[System.Array.IndexOf(VectorNames, name)] = value;

    internal void SetFloat(string name, float value) =>
        Floats[System.Array.IndexOf(FloatNames, name)] = value;

    internal void SetTexture(string name, Texture value) =>
        Textures[System.Array.IndexOf(TextureNames, name)] = value;

    internal PortalEnvironment ReadFromScene()
    {
        Fog = RenderSettings.fog;
        FogMode = RenderSettings.fogMode;
        FogColor = RenderSettings.fogColor;
        FogDensity = RenderSettings.fogDensity;
        FogStart = RenderSettings.fogStartDistance;
        FogEnd = RenderSettings.fogEndDistance;
        AmbientMode = RenderSettings.ambientMode;
        AmbientLight = RenderSettings.ambientLight;
        AmbientSky = RenderSettings.ambientSkyColor;
        AmbientEquator = RenderSettings.ambientEquatorColor;
        AmbientGround = RenderSettings.ambientGroundColor;
        AmbientIntensity = RenderSettings.ambientIntensity;
        // SphericalHarmonicsL2 is a struct, so this stores the probe coefficients by value. Later
        // changes to the scene probe do not alter this field.
        Probe = RenderSettings.ambientProbe;
        ReflectionMode = RenderSettings.defaultReflectionMode;
        Reflection = RenderSettings.customReflectionTexture;
        ReflectionIntensity = RenderSettings.reflectionIntensity;
        Skybox = RenderSettings.skybox;
        Sun = RenderSettings.sun;
        // The shader globals are read last, after the RenderSettings fields, in the same list
        // order that Apply uses to write them.
        for (int i = 0; i < VectorNames.Length; i++)
            Vectors[i] = Shader.GetGlobalVector(VectorNames[i]);
        for (int i = 0; i < FloatNames.Length; i++)
            Floats[i] = Shader.GetGlobalFloat(FloatNames[i]);
        for (int i = 0; i < TextureNames.Length; i++)
            Textures[i] = Shader.GetGlobalTexture(TextureNames[i]);
        return this;
    }

    /// <summary>
    /// Writes the snapshot back into RenderSettings and the shader globals, undoing ReadFromScene.
    /// Nothing is validated, so null Skybox, Sun or Reflection values are assigned as they were
    /// captured.
    /// </summary>
    internal void Apply()
    {
        RenderSettings.fog = Fog;
        RenderSettings.fogMode = FogMode;
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogDensity = FogDensity;
        RenderSettings.fogStartDistance = FogStart;
        RenderSettings.fogEndDistance = FogEnd;
        RenderSettings.ambientMode = AmbientMode;
        RenderSettings.ambientLight = AmbientLight;
        RenderSettings.ambientSkyColor = AmbientSky;
        RenderSettings.ambientEquatorColor = AmbientEquator;
        RenderSettings.ambientGroundColor = AmbientGround;
        RenderSettings.ambientIntensity = AmbientIntensity;
        RenderSettings.skybox = Skybox;
        RenderSettings.sun = Sun;
        // The ambient probe is assigned after the ambient mode, the colours and the skybox. Of the
        // ambient values, it is the last one this method sets.
        RenderSettings.ambientProbe = Probe;
        RenderSettings.defaultReflectionMode = ReflectionMode;
        RenderSettings.customReflectionTexture = Reflection;
        RenderSettings.reflectionIntensity = ReflectionIntensity;
        for (int i = 0; i < VectorNames.Length; i++)
            Shader.SetGlobalVector(VectorNames[i], Vectors[i]);
        for (int i = 0; i < FloatNames.Length; i++)
            Shader.SetGlobalFloat(FloatNames[i], Floats[i]);
        for (int i = 0; i < TextureNames.Length; i++)
            Shader.SetGlobalTexture(TextureNames[i], Textures[i]);
    }
}
