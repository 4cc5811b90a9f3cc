/*
 * Manages a portal snapshot's life after capture: teardown, relighting, mist handling and reading
 * and writing its archive data. Relight first stores the captured lighting, then changes the
 * shared environment and tints backdrop draws by how far the new light level differs from the
 * baked one; RestoreCapturedLighting goes back to that stored copy. The mist helpers come in
 * pairs: ShowFarMistOnly swaps particles out, and PutBackLiveMist or RestoreLiveMist must follow
 * to return the live ones. Archive helpers write and read transforms, property blocks and the
 * environment in a fixed field order, and check an archive's header and trailer without loading
 * its scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview {
  internal sealed partial class PortalSnapshot : IDisposable {
    /// <summary>
    /// Runs once: the flag makes later calls return at once, so owned resources are never released
    /// twice.
    /// </summary>
    public void Dispose() {
      if (_disposed)
        return;
      _disposed = true;
      // The root is hidden before anything is destroyed, so nothing half torn down is shown during
      // the rest of this call.
      _root.SetActive(false);
      // Each light loses the freeze command buffer before that buffer is released further down, so
      // no light keeps a released buffer.
      foreach (var light in AllLights())
        if (light != null)
          light.RemoveCommandBuffer(LightEvent.BeforeShadowMap, _freeze);
      UnityEngine.Object.Destroy(_root);
      if (_lightRoot != null)
        UnityEngine.Object.Destroy(_lightRoot);
      ImageCapture?.Dispose();
      ImageCapture = null;
      ReleaseReflection();
      ReleaseKeptShadows();
      _freeze.Release();
      // Render textures are released before their objects are destroyed; every other owned object
      // is only destroyed.
      foreach (var resource in _owned) {
        if (resource is RenderTexture texture)
          texture.Release();
        UnityEngine.Object.Destroy(resource);
      }
      _owned.Clear();
    }
    /// <summary>
    /// Yields every direct draw and then every lit draw, each as mesh, material, property block and
    /// matrix.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<(Mesh, Material, MaterialPropertyBlock, Matrix4x4)> ProbeDraws() {
      foreach (var draw in _directDraws)
        yield return (draw.Mesh, draw.Material, draw.Properties, draw.Matrix);
      foreach (var draw in _litDraws)
        yield return (draw.Mesh, draw.Material, draw.Properties, draw.Matrix);
    }
    /// <summary>
    /// Goes up by one on each Relight and each RestoreCapturedLighting, so a caller can compare it
    /// with a value it kept earlier to see whether the lighting changed.
    /// </summary>
    internal int LightingVersion { get; private set; }
    internal Lighting? AppliedLighting { get; private set; }
    internal Vector4 BackdropTint => _backdropTint;
    /// <summary>
    /// Records the lighting as applied without changing the environment, lights or tint.
    /// </summary>
    internal void TakeLightingAsCurrent(in Lighting lighting) => AppliedLighting = lighting;
    /// <summary>
    /// Does nothing until an environment exists, and nothing once disposed.
    /// </summary>
    internal void Relight(in Lighting lighting) {
      if (_environment is null || _disposed)
        return;
      // Must come before the environment is changed: the local environment below is the same
      // object as the field, so a copy taken later would hold the new lighting.
      KeepCapturedLighting();
      var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
      var environment = _environment;
      environment.FogColor = lighting.FogColor;
      environment.FogDensity = lighting.FogDensity;
      environment.AmbientMode = UnityEngine.Rendering.AmbientMode.Flat;
      environment.AmbientLight = lighting.Ambient;
      environment.Probe = FlatProbe(lighting.Ambient);
      // The sun light's forward axis is the way its light travels, so the negated forward axis
      // points toward the sun.
      var sunDirection = -(lighting.SunRotation * Vector3.forward);
      environment.SetVector("_SkyboxSunDir", lighting.SkyboxSunDir);
      environment.SetVector("_SunDir", sunDirection);
      environment.SetVector("_SunFogColor", lighting.SunFogColor);
      environment.SetVector("_SunColor", lighting.SunColor * lighting.SunIntensity);
      environment.SetVector("_AmbientColor", lighting.Ambient);
      environment.SetFloat("_Wet", lighting.Wet);
      environment.SetFloat("_AuroraStrength", lighting.Aurora);
      if (lighting.AuroraGradient != null) {
        environment.SetTexture("_AuroraGradientCurrent", lighting.AuroraGradient);
        environment.SetFloat("_AuroraGradientBlend", 0f);
      }
      var sun = environment.Sun;
      if (sun != null) {
        sun.transform.rotation = lighting.SunRotation;
        sun.intensity = lighting.SunIntensity;
        sun.color = lighting.SunColor;
      }
      // What the bake baked in against what the portal relights it with.
      var from = LightLevel(_capturedSunColor, _capturedSunIntensity, _capturedEnvironment.AmbientLight, linear);
      var to = LightLevel(lighting.SunColor, lighting.SunIntensity, lighting.Ambient, linear);
      // Each channel is the new level over the baked one. For example, baked 0.25 and new 0.5 give
      // 2. A baked level of 0 is read as 0.001, so the ratio goes to the clamp of 4, and a very
      // dark relight never goes below 0.03.
      _backdropTint = new Vector4(Ratio(to.x, from.x), Ratio(to.y, from.y), Ratio(to.z, from.z), 1f);
      ApplyBackdropTint();
      AppliedLighting = lighting;
      RelitAt = Time.realtimeSinceStartup;
      LightingVersion++;
    }
    /// <summary>
    /// Without a captured copy (no Relight has happened yet), only the applied lighting is cleared.
    /// </summary>
    internal void RestoreCapturedLighting() {
      if (_capturedEnvironment is null || _disposed) {
        AppliedLighting = null;
        return;
      }
      var sun = _environment.Sun;
      // A clone is used, so that later Relight calls change the clone and not the stored baseline.
      // The captured copy stays set, so the next Relight does not capture again.
      _environment = _capturedEnvironment.Clone();
      _environment.Sun = sun;
      if (sun != null) {
        sun.transform.rotation = _capturedSunRotation;
        sun.intensity = _capturedSunIntensity;
        sun.color = _capturedSunColor;
      }
      _backdropTint = Vector4.one;
      ApplyBackdropTint();
      AppliedLighting = null;
      RelitAt = Time.realtimeSinceStartup;
      LightingVersion++;
    }
    /// <summary>
    /// Captures only the first time. Sun values are kept only when a sun exists; otherwise they
    /// keep whatever they held before.
    /// </summary>
    void KeepCapturedLighting() {
      if (_capturedEnvironment is not null)
        return;
      _capturedEnvironment = _environment.Clone();
      var sun = _environment.Sun;
      if (sun != null) {
        _capturedSunRotation = sun.transform.rotation;
        _capturedSunIntensity = sun.intensity;
        _capturedSunColor = sun.color;
      }
    }
    /// <summary>
    /// Covers both draw lists, because backdrop draws can be in either.
    /// </summary>
    void ApplyBackdropTint() {
      ApplyBackdropTint(_directDraws);
      ApplyBackdropTint(_litDraws);
    }
    void ApplyBackdropTint(System.Collections.Generic.List<DirectDraw> draws) {
      foreach (var draw in draws) {
        if (!draw.Backdrop)
          continue;
        // This may be the snapshot's shared empty block. That block must stay empty, so
        // the draw gets its own block on the first Relight and keeps it.
        if (!_tintBlocks.Contains(draw.Properties)) {
          // A draw with a non-empty block it did not get from here keeps that block unchanged and
          // gets no tint. A null or empty block is swapped for a new block, which is remembered,
          // so later calls write into it directly.
          if (draw.Properties is not null && !draw.Properties.isEmpty)
            continue;
          draw.Properties = new MaterialPropertyBlock();
          _tintBlocks.Add(draw.Properties);
        }
        draw.Properties.SetVector(ColorId, _backdropTint);
      }
    }
    /// <summary>
    /// In linear colour space the ambient colour is made linear first, so the probe matches how the
    /// renderer adds light.
    /// </summary>
    internal static SphericalHarmonicsL2 FlatProbe(Color ambient) {
      var probe = default(SphericalHarmonicsL2);
      probe.AddAmbientLight(QualitySettings.activeColorSpace == ColorSpace.Linear ? ambient.linear : ambient);
      return probe;
    }
    /// <summary>
    /// Half the scaled sun colour plus the ambient colour, per channel. A white sun at intensity 1
    /// with ambient 0.2 in gamma space gives 0.5 + 0.2 = 0.7 on each channel.
    /// </summary>
    static Vector3 LightLevel(Color sun, float intensity, Color ambient, bool linear) {
      var lit = linear ? (sun * intensity).linear : sun * intensity;
      var flat = linear ? ambient.linear : ambient;
      return new Vector3(lit.r * .5f + flat.r, lit.g * .5f + flat.g, lit.b * .5f + flat.b);
    }
    static float Ratio(float after, float before) =>
      Mathf.Clamp(after / Mathf.Max(before, .001f), .03f, 4f);
    /// <summary>
    /// Only a live, enabled, visible particle system that has particles is copied. Its renderer is
    /// added to the weather sources, and its particles are sorted by where they are relative to the
    /// portal.
    /// </summary>
    void CopyMist() {
      var particles = ParticleMist.instance;
      if (particles == null)
        return;
      var system = particles.GetComponent<ParticleSystem>();
      var renderer = particles.GetComponent<ParticleSystemRenderer>();
      if (system == null || renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
          renderer.forceRenderingOff || system.particleCount == 0)
        return;
      _weatherSources.Add(renderer);
      // GetParticles and SetParticles bracket the capture, and what is read is what is given back.
      // The split is made in world space either way.
      _mistAll = new ParticleSystem.Particle[system.particleCount];
      _mistAllCount = system.GetParticles(_mistAll);
      var local = system.main.simulationSpace == ParticleSystemSimulationSpace.Local;
      var toSystem = system.transform;
      // The sort uses the shape's centre in world space and the portal's forward axis.
      var center = Position + Rotation * Shape.Center;
      var into = Rotation * Vector3.forward;
      var closeParticles = new System.Collections.Generic.List<ParticleSystem.Particle>();
      var behindParticles = new System.Collections.Generic.List<ParticleSystem.Particle>();
      var farParticles = new System.Collections.Generic.List<ParticleSystem.Particle>();
      for (int i = 0; i < _mistAllCount; i++) {
        var particle = _mistAll[i];
        // Particles simulated in local space are moved to world space first, so all three tests
        // use the same frame.
        var origin = (local ? toSystem.TransformPoint(particle.position) : particle.position) - center;
        // Particles past Radius count as far. Nearer ones are split by the sign of their offset
        // along the portal's forward axis; offsets exactly on the plane count as close.
        if (origin.magnitude > Radius) {
          farParticles.Add(particle);
        } else if (Vector3.Dot(origin, into) >= 0f) {
          closeParticles.Add(particle);
        } else {
          behindParticles.Add(particle);
        }
      }
      _mistSystem = system;
      _mistFar = farParticles.ToArray();
      _mistFarCount = _mistFar.Length;
      var gameObject = new GameObject("Frozen portal mist camera") { hideFlags = HideFlags.HideAndDontSave };
      try {
        var camera = gameObject.AddComponent<Camera>();
        camera.enabled = false;
        // The close particles are rendered from the centre looking forward, and the behind
        // particles looking backward. Between renders the system holds only that one set, and an
        // empty set is skipped.
        foreach (var (half, facing) in new[] { (closeParticles, into), (behindParticles, -into) }) {
          if (half.Count == 0)
            continue;
          system.SetParticles(half.ToArray(), half.Count);
          camera.transform.SetPositionAndRotation(center, Quaternion.LookRotation(facing, Rotation * Vector3.up));
          CopyRenderer(renderer, default(Vector3), false, camera, 20f);
        }
      } finally {
        // Puts back every particle that was read, even when a render throws.
        system.SetParticles(_mistAll, _mistAllCount);
        UnityEngine.Object.Destroy(gameObject);
      }
    }
    /// <summary>
    /// Returns true only for the captured mist renderer. In that case the live particles are saved
    /// and swapped for the far set, so the caller must call PutBackLiveMist afterwards.
    /// </summary>
    bool ShowFarMistOnly(Renderer source) {
      if (_mistSystem == null || source == null || source.gameObject != _mistSystem.gameObject)
        return false;
      var count = _mistSystem.particleCount;
      // The save buffer only grows, and it always has at least one slot, even when the live count
      // is 0.
      if (_mistLive == null || _mistLive.Length < count)
        _mistLive = new ParticleSystem.Particle[Math.Max(count, 1)];
      _mistLiveCount = _mistSystem.GetParticles(_mistLive);
      _mistSystem.SetParticles(_mistFar, _mistFarCount);
      return true;
    }
    /// <summary>
    /// A count of -1 means nothing is saved, so a second call does not write stale particles back.
    /// </summary>
    void PutBackLiveMist() {
      if (_mistSystem != null && _mistLive != null && _mistLiveCount >= 0)
        _mistSystem.SetParticles(_mistLive, _mistLiveCount);
      _mistLiveCount = -1;
    }
    void RestoreLiveMist() {
      PutBackLiveMist();
      _mistLive = null;
      _mistAll = _mistFar = null;
      _mistSystem = null;
    }
    /// <summary>
    /// Reports whether the shared empty block is still empty. ReadBlock hands that one block to
    /// every empty property set.
    /// </summary>
    internal static bool SharedEmptyPropertiesUntouched => EmptyProperties.isEmpty;
    /// <summary>
    /// The module version id, written as 32 hex digits with no dashes. It changes whenever that
    /// assembly is rebuilt, and archive headers must match it.
    /// </summary>
    internal static string GameRevision =>
      typeof(ZNet).Assembly.ManifestModule.ModuleVersionId.ToString("N");
    internal static string RevisionFolder => GameRevision.Substring(0, RevisionFolderLength);
    /// <summary>
    /// A folder name matches when it is the whole revision, or when it is exactly
    /// RevisionFolderLength characters long and starts the revision.
    /// </summary>
    internal static bool IsRevisionFolder(string name, string revision) =>
      name == revision || name.Length == RevisionFolderLength && revision.StartsWith(name, StringComparison.Ordinal);
    /// <summary>
    /// Runs every save step at once, with no capture budget.
    /// </summary>
    internal void Save(string directory, string id, string target) {
      using var steps = SaveSteps(directory, id, target, CaptureBudget.Unlimited);
      while (steps.MoveNext()) { }
    }
    internal int DeferredTextureCopies { get; private set; }
    internal PortalArchive.SaveTimings LastSaveTimings { get; private set; }
    /// <summary>
    /// Colons in the id become underscores, so "a:b" gives "a_b.portal" in the directory.
    /// </summary>
    internal static string ArchivePath(string directory, string id) =>
      Path.Combine(directory, id.Replace(':', '_') + ".portal");
    /// <summary>
    /// Returns the first scene the incremental loader yields. The using block disposes the loader
    /// even when it returns early.
    /// </summary>
    internal static PortalSnapshot Load(string directory, string id, string target, int layer,
        bool prepareForRender = true) {
      using var steps = LoadIncremental(directory, id, target, layer, prepareForRender, double.PositiveInfinity);
      while (steps.MoveNext()) {
        if (steps.Current is not null)
          return steps.Current;
      }
      throw new InvalidDataException("Portal snapshot load ended without a scene.");
    }
    // The place an archive claims to be, without reading anything else from it.
    internal static bool TryReadArchiveTransform(string path, string id, out Vector3 position, out Quaternion rotation) =>
      TryReadArchiveHeader(path, id, out position, out rotation, out _);
    /// <summary>
    /// Reads only the leading fields, in this order: marker, version, revision, id, one skipped
    /// string, position, then rotation. Any read or open error gives false.
    /// </summary>
    internal static bool TryReadArchiveHeader(string path, string id, out Vector3 position, out Quaternion rotation,
        out int version) {
      position = default;
      rotation = default;
      version = 0;
      try {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (reader.ReadString() != "FrozenPortal" ||
            (version = reader.ReadInt32()) is < 7 or > 24 ||
            reader.ReadString() != GameRevision ||
            reader.ReadString() != id)
          return false;
        reader.ReadString();
        position = (Vector3)PortalArchive.Vector(reader);
        var raw = PortalArchive.Vector(reader);
        rotation = new Quaternion(raw.x, raw.y, raw.z, raw.w);
        // A header whose position or rotation has a NaN or infinite component is refused.
        return !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
          !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
          !float.IsNaN(position.z) && !float.IsInfinity(position.z) &&
          !float.IsNaN(rotation.x) && !float.IsInfinity(rotation.x) &&
          !float.IsNaN(rotation.y) && !float.IsInfinity(rotation.y) &&
          !float.IsNaN(rotation.z) && !float.IsInfinity(rotation.z) &&
          !float.IsNaN(rotation.w) && !float.IsInfinity(rotation.w);
      } catch {
        return false;
      }
    }
    /// <summary>
    /// Accepts only version 24, and then runs the full header check through a second open of the
    /// file.
    /// </summary>
    internal static bool TryReadCurrentArchiveTransform(string path, string id, out Vector3 position,
        out Quaternion rotation) {
      position = default;
      rotation = default;
      try {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (reader.ReadString() != "FrozenPortal" || reader.ReadInt32() != 24)
          return false;
      } catch {
        return false;
      }
      return TryReadArchiveTransform(path, id, out position, out rotation);
    }
    /// <summary>
    /// Besides a current header, the archive's trailer is checked: it ends with a 4-byte integer
    /// and then one byte.
    /// </summary>
    internal static bool IsCurrentArchive(string path, string id, bool weather = false) {
      if (!TryReadCurrentArchiveTransform(path, id, out var position, out _))
        return false;
      try {
        using var reader = new BinaryReader(File.OpenRead(path));
        reader.ReadString();
        var version = reader.ReadInt32();
        // The integer just before the final byte must be zero.
        if (version >= 23) {
          reader.BaseStream.Seek(-5, SeekOrigin.End);
          if (reader.ReadInt32() != 0)
            return false;
        } else if (PortalSceneChanges.Load(path) == null) {
          return false;
        }
        // When weather is asked for and the portal is not inside an interior, the final byte must
        // be 1.
        if (!weather || Character.InInterior(position))
          return true;
        reader.BaseStream.Seek(-1, SeekOrigin.End);
        return reader.ReadByte() == 1;
      } catch {
        return false;
      }
    }
    /// <summary>
    /// ReadTransform reads this layout back: name, world position, rotation as x, y, z, w, then the
    /// lossy scale.
    /// </summary>
    static void WriteTransform(BinaryWriter writer, Transform transform) {
      writer.Write(transform.name);
      PortalArchive.Vector(writer, transform.position);
      var rotation = transform.rotation;
      PortalArchive.Vector(writer, new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
      PortalArchive.Vector(writer, transform.lossyScale);
    }
    GameObject ReadTransform(BinaryReader reader) {
      var name = reader.ReadString();
      var position = (Vector3)PortalArchive.Vector(reader);
      var raw = PortalArchive.Vector(reader);
      var scale = (Vector3)PortalArchive.Vector(reader);
      return CreateStoredTransform(name, position, new Quaternion(raw.x, raw.y, raw.z, raw.w), scale);
    }
    GameObject CreateStoredTransform(string name, Vector3 position, Quaternion rotation, Vector3 scale) {
      var stored = new GameObject(name) { layer = _layer, hideFlags = HideFlags.HideAndDontSave };
      // The transform is parented without keeping its world pose, then its world position and
      // rotation are set directly. The stored scale is applied as its local scale.
      stored.transform.SetParent(_root.transform, false);
      stored.transform.SetPositionAndRotation(position, rotation);
      stored.transform.localScale = scale;
      return stored;
    }
    /// <summary>
    /// Shader property types come from every material. When two shaders share a property name, the
    /// later material's type wins. Only names that the block actually holds are kept.
    /// </summary>
    static List<KeyValuePair<string, ShaderPropertyType>> KeptProperties(MaterialPropertyBlock block,
        Material[] materials) {
      var types = new Dictionary<string, ShaderPropertyType>();
      foreach (var material in materials) {
        if (material == null)
          continue;
        for (int i = 0; i < material.shader.GetPropertyCount(); i++)
          types[material.shader.GetPropertyName(i)] = material.shader.GetPropertyType(i);
      }
      // These two names are always checked, whether or not any shader declares them.
      types["_LodHideDistance"] = ShaderPropertyType.Float;
      types["_ClearedMaskTex"] = ShaderPropertyType.Texture;
      var kept = new List<KeyValuePair<string, ShaderPropertyType>>();
      foreach (var property in types)
        if (block.HasProperty(property.Key))
          kept.Add(property);
      return kept;
    }
    /// <summary>
    /// Copies the block's properties except the names listed. A property whose texture is null is
    /// left out of the copy.
    /// </summary>
    internal static MaterialPropertyBlock CopyBlockWithout(MaterialPropertyBlock block, Material[] materials,
        params string[] left) {
      var copy = new MaterialPropertyBlock();
      foreach (var property in KeptProperties(block, materials)) {
        if (Array.IndexOf(left, property.Key) >= 0)
          continue;
        switch (property.Value) {
          case ShaderPropertyType.Texture:
            if (block.GetTexture(property.Key) != null)
              copy.SetTexture(property.Key, block.GetTexture(property.Key));
            break;
          case ShaderPropertyType.Color:
            copy.SetColor(property.Key, block.GetColor(property.Key));
            break;
          case ShaderPropertyType.Vector:
            copy.SetVector(property.Key, block.GetVector(property.Key));
            break;
          case ShaderPropertyType.Int:
            copy.SetInteger(property.Key, block.GetInteger(property.Key));
            break;
          // Float and Range properties both end up here as floats.
          default:
            copy.SetFloat(property.Key, block.GetFloat(property.Key));
            break;
        }
      }
      return copy;
    }
    /// <summary>
    /// Writes the property count, then for each property its name, its type as an integer and its
    /// value. ReadBlock must read them back in the same order.
    /// </summary>
    static void WriteBlock(BinaryWriter writer, PortalArchive archive, MaterialPropertyBlock block,
        Material[] materials) {
      var properties = KeptProperties(block, materials);
      writer.Write(properties.Count);
      foreach (var property in properties) {
        writer.Write(property.Key);
        writer.Write((int)property.Value);
        switch (property.Value) {
          case ShaderPropertyType.Texture:
            archive.WriteTexture(writer, block.GetTexture(property.Key));
            break;
          case ShaderPropertyType.Color:
            PortalArchive.Vector(writer, block.GetColor(property.Key));
            break;
          case ShaderPropertyType.Vector:
            PortalArchive.Vector(writer, block.GetVector(property.Key));
            break;
          case ShaderPropertyType.Int:
            writer.Write(block.GetInteger(property.Key));
            break;
          default:
            writer.Write(block.GetFloat(property.Key));
            break;
        }
      }
    }
    static MaterialPropertyBlock ReadBlock(BinaryReader reader, PortalArchive archive) {
      int count = PortalArchive.Count(reader, 1024);
      // An empty set gets the shared empty block rather than a new one, so callers must not write
      // into it; ApplyBackdropTint swaps it for a new block before tinting.
      if (count == 0)
        return EmptyProperties;
      var block = new MaterialPropertyBlock();
      for (int i = 0; i < count; i++) {
        var name = reader.ReadString();
        switch ((ShaderPropertyType)reader.ReadInt32()) {
          case ShaderPropertyType.Texture:
            block.SetTexture(name, archive.ReadTexture(reader));
            break;
          case ShaderPropertyType.Color:
            block.SetColor(name, PortalArchive.Vector(reader));
            break;
          case ShaderPropertyType.Vector:
            block.SetVector(name, PortalArchive.Vector(reader));
            break;
          case ShaderPropertyType.Int:
            block.SetInteger(name, reader.ReadInt32());
            break;
          case ShaderPropertyType.Float:
          case ShaderPropertyType.Range:
            block.SetFloat(name, reader.ReadSingle());
            break;
          // Any other type number means the data is unreadable, and the load stops.
          default:
            throw new InvalidDataException("Unknown property block type.");
        }
      }
      return block;
    }
    /// <summary>
    /// Looks only at baked meshes named "Frozen " that are not the backdrop. It reports a mesh
    /// whose bounds centre is near the portal but which the stored matrix moves out of range.
    /// </summary>
    internal static bool IsMisplacedWorldBake(Mesh mesh, Matrix4x4 stored, Vector3 portal, float radius) {
      if (mesh == null || !mesh.name.StartsWith("Frozen ", StringComparison.Ordinal) ||
          mesh.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
        return false;
      // For example, a radius of 10 gives a reach of 35 units; squared distances are compared with
      // 1225.
      var reach = radius * 1.5f + 20f;
      var centre = mesh.bounds.center;
      return (centre - portal).sqrMagnitude <= reach * reach &&
        (stored.MultiplyPoint3x4(centre) - portal).sqrMagnitude > reach * reach;
    }
    /// <summary>
    /// Array lengths are not written, so ReadEnvironment relies on the Vectors, Floats and Textures
    /// arrays having the same lengths when the archive is read.
    /// </summary>
    static void WriteEnvironment(BinaryWriter writer, PortalArchive archive, PortalEnvironment environment) {
      writer.Write(environment.Fog);
      writer.Write((int)environment.FogMode);
      PortalArchive.Vector(writer, environment.FogColor);
      writer.Write(environment.FogDensity);
      writer.Write(environment.FogStart);
      writer.Write(environment.FogEnd);
      writer.Write((int)environment.AmbientMode);
      PortalArchive.Vector(writer, environment.AmbientLight);
      PortalArchive.Vector(writer, environment.AmbientSky);
      PortalArchive.Vector(writer, environment.AmbientEquator);
      PortalArchive.Vector(writer, environment.AmbientGround);
      writer.Write(environment.AmbientIntensity);
      writer.Write(environment.ReflectionIntensity);
      writer.Write((int)environment.ReflectionMode);
      // The probe is written as 3 colour channels of 9 coefficients each, channel by channel.
      for (int channel = 0; channel < 3; channel++)
        for (int coefficient = 0; coefficient < 9; coefficient++)
          writer.Write(environment.Probe[channel, coefficient]);
      archive.WriteTexture(writer, environment.Reflection);
      archive.WriteMaterial(writer, environment.Skybox);
      foreach (var vector in environment.Vectors)
        PortalArchive.Vector(writer, vector);
      foreach (var value in environment.Floats)
        writer.Write(value);
      foreach (var texture in environment.Textures)
        archive.WriteTexture(writer, texture);
    }
    static PortalEnvironment ReadEnvironment(BinaryReader reader, PortalArchive archive) {
      var environment = new PortalEnvironment {
        Fog = reader.ReadBoolean(),
        FogMode = (FogMode)reader.ReadInt32(),
        FogColor = PortalArchive.Vector(reader),
        FogDensity = reader.ReadSingle(),
        FogStart = reader.ReadSingle(),
        FogEnd = reader.ReadSingle(),
        AmbientMode = (UnityEngine.Rendering.AmbientMode)reader.ReadInt32(),
        AmbientLight = PortalArchive.Vector(reader),
        AmbientSky = PortalArchive.Vector(reader),
        AmbientEquator = PortalArchive.Vector(reader),
        AmbientGround = PortalArchive.Vector(reader),
        AmbientIntensity = reader.ReadSingle(),
        ReflectionIntensity = reader.ReadSingle(),
        ReflectionMode = (DefaultReflectionMode)reader.ReadInt32()
      };
      for (int channel = 0; channel < 3; channel++)
        for (int coefficient = 0; coefficient < 9; coefficient++)
          environment.Probe[channel, coefficient] = reader.ReadSingle();
      environment.Reflection = archive.ReadTexture(reader);
      environment.Skybox = archive.ReadMaterial(reader);
      for (int i = 0; i < environment.Vectors.Length; i++)
        environment.Vectors[i] = PortalArchive.Vector(reader);
      for (int i = 0; i < environment.Floats.Length; i++)
        environment.Floats[i] = reader.ReadSingle();
      // A game texture that cannot be found becomes null instead of failing the whole load.
      for (int i = 0; i < environment.Textures.Length; i++) {
        try {
          environment.Textures[i] = archive.ReadTexture(reader);
        } catch (MissingGameTextureException) {
          environment.Textures[i] = null;
        }
      }
      return environment;
    }
    internal RenderTexture Reflection => _reflection;
    /// <summary>
    /// Refuses to run once disposed, then runs every reflection step at once.
    /// </summary>
    internal void RenderReflection(Camera camera) {
      if (_disposed)
        throw new ObjectDisposedException(nameof(PortalSnapshot));
      using var steps = RenderReflectionIncremental(camera);
      while (steps.MoveNext()) { }
    }
  }
}
