/*
 * Keeps a frozen portal snapshot's look and its saved form in step with the live game. Relight
 * first saves the capture-time environment and sun once, then writes new fog, ambient, shader
 * globals and sun values and rescales backdrop draws by a light-level ratio;
 * RestoreCapturedLighting puts a clone of that saved state back. CopyMist renders the near weather
 * particles into the snapshot and keeps the far ones, which ShowFarMistOnly and PutBackLiveMist
 * swap in and out around a render. The rest reads and writes archive pieces (header, transforms,
 * property blocks, environment), where each writer and its reader must keep the same field order.
 * Save, Load and RenderReflection run their incremental iterators to the end.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Gives the axis-aligned box around a transformed box: the center is mapped as a point,
        /// each half-extent axis as a vector, and the absolute components are summed per world
        /// axis. Example: extents (1,2,0) turned 90° about Z give axisX (0,1,0) and axisY (-2,0,0),
        /// so the size is 2*(2,1,0) = (4,2,0).
        /// </summary>
        static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            var center = matrix.MultiplyPoint3x4(local.center);
            var extents = local.extents;
            var axisX = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            var axisY = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            var axisZ = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));
            return new Bounds(center, 2f * new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z)));
        }

        /// <summary>
        /// Runs once; _disposed makes any later call return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _root.SetActive(false);
            // The _freeze command buffer is taken off every light before it is released further
            // down; lights already destroyed fail the Unity null check and are skipped.
            foreach (var light in AllLights())
            {
                if (light != null)
                {
                    light.RemoveCommandBuffer(LightEvent.BeforeShadowMap, _freeze);
                }
            }

            Object.Destroy(_root);
            if (_lightRoot != null)
            {
                Object.Destroy(_lightRoot);
            }

            // Helpers come next and the command buffer after them, then every object in _owned,
            // where a RenderTexture has its GPU memory released before the object itself is
            // destroyed.
            ImageCapture?.Dispose();
            ImageCapture = null;
            ReleaseReflection();
            ReleaseKeptShadows();
            _freeze.Release();
            foreach (var owned in _owned)
            {
                if (owned is RenderTexture texture)
                {
                    texture.Release();
                }

                Object.Destroy(owned);
            }

            _owned.Clear();
        }

        /// <summary>
        /// Yields lazily, the direct draws first and then the lit ones, each with the block it
        /// currently holds, which for a backdrop may be a tint block that ApplyBackdropTint made.
        /// </summary>
        internal IEnumerable<(Mesh, Material, MaterialPropertyBlock, Matrix4x4)> ProbeDraws()
        {
            foreach (var draw in _directDraws)
            {
                yield return (draw.Mesh, draw.Material, draw.Properties, draw.Matrix);
            }

            foreach (var draw in _litDraws)
            {
                yield return (draw.Mesh, draw.Material, draw.Properties, draw.Matrix);
            }
        }

        // This snapshot's lighting. Null = still the capture-time scene.
        internal int LightingVersion { get; private set; }
        internal Lighting? AppliedLighting { get; private set; }
        /// <summary>
        /// Per-channel ratio of current to capture-time light level; Vector4.one means the backdrop
        /// is not tinted.
        /// </summary>
        internal Vector4 BackdropTint => _backdropTint;

        /// <summary>
        /// Only records the lighting: environment, sun, backdrop tint and LightingVersion are left
        /// as they are.
        /// </summary>
        internal void TakeLightingAsCurrent(in Lighting lighting)
        {
            AppliedLighting = lighting;
        }

        // Light this snapshot until the scene changes again. Nothing mutated here is
        // durable: the next relight, or RestoreCapturedLighting, replaces all of it.
        internal void Relight(in Lighting lighting)
        {
            // A disposed snapshot, or one without an environment, is left as it is, with
            // AppliedLighting and LightingVersion unchanged.
            if (_environment == null || _disposed)
            {
                return;
            }

            // Must come before any change below, so that the saved copy is the capture-time state
            // and not a relit one.
            KeepCapturedLighting();
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;

            var environment = _environment;
            environment.FogColor = lighting.FogColor;
            environment.FogDensity = lighting.FogDensity;

            // Ambient becomes flat, so the spherical-harmonics probe is rebuilt to match it
            // instead of keeping the captured one.
            environment.AmbientMode = AmbientMode.Flat;
            environment.AmbientLight = lighting.Ambient;
            environment.Probe = FlatProbe(lighting.Ambient);
            // The light shines along its forward axis, so the negation points from the scene
            // toward the sun.
            var sunDirection = -(lighting.SunRotation * Vector3.forward);

            environment.SetVector("_SkyboxSunDir", lighting.SkyboxSunDir);
            environment.SetVector("_SunDir", sunDirection);
            environment.SetVector("_SunFogColor", lighting.SunFogColor);
            // _SunColor carries the intensity already multiplied in.
            environment.SetVector("_SunColor", lighting.SunColor * lighting.SunIntensity);
            environment.SetVector("_AmbientColor", lighting.Ambient);

            environment.SetFloat("_Wet", lighting.Wet);
            environment.SetFloat("_AuroraStrength", lighting.Aurora);
            // With no gradient, the texture the environment already holds under that name is kept.
            if (lighting.AuroraGradient != null)
            {
                environment.SetTexture("_AuroraGradientCurrent", lighting.AuroraGradient);
                environment.SetFloat("_AuroraGradientBlend", 0f);
            }

            // The live sun Light is changed in place; KeepCapturedLighting saved its rotation,
            // intensity and color so that RestoreCapturedLighting can put them back.
            var light = environment.Sun;
            if (light != null)
            {
                light.transform.rotation = lighting.SunRotation;
                light.intensity = lighting.SunIntensity;
                light.color = lighting.SunColor;
            }

            // With no sun at capture, the saved sun color and intensity stay at their defaults, so
            // the captured level is just the ambient. Example in gamma space: white sun at 1 and
            // ambient 0.2 give 0.5+0.2 = 0.7; sun 0.2 and ambient 0.1 give 0.1+0.1 = 0.2; the
            // ratio is 0.2/0.7 ≈ 0.29 per channel. Ratio clamps to 0.03..4 and divides by at least
            // 0.001.
            var captured = LightLevel(_capturedSunColor, _capturedSunIntensity,
                _capturedEnvironment.AmbientLight, linear);
            var now = LightLevel(lighting.SunColor, lighting.SunIntensity, lighting.Ambient, linear);
            _backdropTint = new Vector4(
                Ratio(now.x, captured.x), Ratio(now.y, captured.y), Ratio(now.z, captured.z), 1f);
            ApplyBackdropTint();

            // RelitAt and the incremented LightingVersion let callers see that the snapshot's
            // lighting changed.
            AppliedLighting = lighting;
            RelitAt = Time.realtimeSinceStartup;
            LightingVersion++;
        }

        // Puts back the environment as it was before the first relight.
        internal void RestoreCapturedLighting()
        {
            // If the snapshot was never relit, or is disposed, nothing is restored; only
            // AppliedLighting is cleared and LightingVersion does not change.
            if (_capturedEnvironment == null || _disposed)
            {
                AppliedLighting = null;
                return;
            }

            // The current sun Light is put on a fresh clone, and the saved copy is not handed out
            // itself, so a later Relight cannot change it and restoring can be repeated.
            var sun = _environment.Sun;
            _environment = _capturedEnvironment.Clone();
            _environment.Sun = sun;
            if (sun != null)
            {
                sun.transform.rotation = _capturedSunRotation;
                sun.intensity = _capturedSunIntensity;
                sun.color = _capturedSunColor;
            }

            // The tint blocks stay registered and simply get a ratio of one.
            _backdropTint = Vector4.one;
            ApplyBackdropTint();
            AppliedLighting = null;
            RelitAt = Time.realtimeSinceStartup;
            LightingVersion++;
        }

        void KeepCapturedLighting()
        {
            // Once, before the first relight changes anything.
            if (_capturedEnvironment != null)
            {
                return;
            }

            // Cloned so that later changes to _environment leave the saved state intact; without a
            // sun, the three sun fields keep their defaults.
            _capturedEnvironment = _environment.Clone();
            var light = _environment.Sun;
            if (light != null)
            {
                _capturedSunRotation = light.transform.rotation;
                _capturedSunIntensity = light.intensity;
                _capturedSunColor = light.color;
            }
        }

        /// <summary>
        /// Backdrops can be in either list, so both are tinted.
        /// </summary>
        void ApplyBackdropTint()
        {
            ApplyBackdropTint(_directDraws);
            ApplyBackdropTint(_litDraws);
        }

        // Tints backdrops only. Only blocks made here are mutated; a draw with its own
        // non-empty block is left untouched.
        void ApplyBackdropTint(List<DirectDraw> draws)
        {
            foreach (var draw in draws)
            {
                if (!draw.Backdrop)
                {
                    continue;
                }

                // A block made here on an earlier pass is found in _tintBlocks and reused. A null
                // or empty block is replaced by a new registered one, which also keeps the shared
                // EmptyProperties from ReadBlock from being written to.
                if (!_tintBlocks.Contains(draw.Properties))
                {
                    if (draw.Properties != null && !draw.Properties.isEmpty)
                    {
                        continue;
                    }

                    draw.Properties = new MaterialPropertyBlock();
                    _tintBlocks.Add(draw.Properties);
                }

                // Only the ColorId entry is written, so repeated relights overwrite the same
                // value.
                draw.Properties.SetVector(ColorId, _backdropTint);
            }

        }

        // An ambient-only probe with the same light from every direction.
        internal static SphericalHarmonicsL2 FlatProbe(Color ambient)
        {
            // In a linear project the color is converted to linear first, so the probe matches the
            // rest of the relit values.
            var probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(QualitySettings.activeColorSpace == ColorSpace.Linear
                ? ambient.linear : ambient);
            return probe;
        }

        // Rough light level of a surface: half the direct light plus ambient, for the
        // backdrop tint only.
        static Vector3 LightLevel(Color sun, float intensity, Color ambient, bool linear)
        {
            // In linear space the conversion happens after the intensity is multiplied in.
            var direct = linear ? (sun * intensity).linear : sun * intensity;
            var env = linear ? ambient.linear : ambient;
            return new Vector3(direct.r * .5f + env.r, direct.g * .5f + env.g, direct.b * .5f + env.b);
        }

        // Clamped so a dark capture or a bright sky cannot blow the tint out.
        static float Ratio(float after, float before)
            => Mathf.Clamp(after / Mathf.Max(before, 1e-3f), 0.03f, 4f);

        /// <summary>
        /// Splits the live weather mist around the portal: particles farther than Radius from the
        /// portal center are kept for ShowFarMistOnly, and the rest are split by the portal's
        /// facing and copied as the frozen mist, one pass per side. It returns early when there is
        /// no mist instance or it is hidden, disabled, forced off or empty.
        /// </summary>
        void CopyMist()
        {
            var mist = ParticleMist.instance;
            if (mist == null)
            {
                return;
            }

            var system = mist.GetComponent<ParticleSystem>();
            var renderer = mist.GetComponent<ParticleSystemRenderer>();
            if (system == null || renderer == null
                || !renderer.enabled || !renderer.gameObject.activeInHierarchy
                || renderer.forceRenderingOff || system.particleCount == 0)
            {
                return;
            }

            _weatherSources.Add(renderer);
            // The buffer is sized to the count at this moment; GetParticles returns how many were
            // actually copied, and only that many are used.
            _mistAll = new ParticleSystem.Particle[system.particleCount];
            _mistAllCount = system.GetParticles(_mistAll);
            // In local simulation space particle positions are relative to the system's transform,
            // so they are moved into world space before being measured against the portal center.
            bool local = system.main.simulationSpace == ParticleSystemSimulationSpace.Local;
            var transform = system.transform;
            var center = Position + Rotation * Shape.Center;
            var forward = Rotation * Vector3.forward;
            var front = new List<ParticleSystem.Particle>();
            var behind = new List<ParticleSystem.Particle>();
            var far = new List<ParticleSystem.Particle>();
            for (int i = 0; i < _mistAllCount; i++)
            {
                var particle = _mistAll[i];
                var meters = (local ? transform.TransformPoint(particle.position) : particle.position) - center;
                // Exactly at Radius still counts as near; on the portal plane (dot 0) counts as
                // front.
                if (meters.magnitude > Radius)
                {
                    far.Add(particle);
                    continue;
                }

                if (Vector3.Dot(meters, forward) >= 0)
                {
                    front.Add(particle);
                }
                else
                {
                    behind.Add(particle);
                }
            }
            _mistSystem = system;
            _mistFar = far.ToArray();
            _mistFarCount = _mistFar.Length;

            // HideAndDontSave keeps the temporary camera out of the hierarchy and out of saved
            // scenes.
            var mistCameraObject = new GameObject("Frozen portal mist camera")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            try
            {
                var mistCamera = mistCameraObject.AddComponent<Camera>();
                // Disabled, so it never renders by itself; it only gives CopyRenderer a position
                // and view direction.
                mistCamera.enabled = false;
                foreach (var pass in new[]
                {
                    (front, forward),
                    (behind, -forward)
                })
                {
                    if (pass.Item1.Count == 0)
                    {
                        continue;
                    }

                    // The system holds just this side's particles while it is copied, seen from
                    // the portal center looking toward that side.
                    system.SetParticles(pass.Item1.ToArray(), pass.Item1.Count);
                    mistCamera.transform.SetPositionAndRotation(
                        center, Quaternion.LookRotation(pass.Item2, Rotation * Vector3.up));
                    CopyRenderer(renderer, default, false, mistCamera, 20);
                }
            }
            finally
            {
                // In finally, so the full live particle set and the camera cleanup happen even if
                // a copy throws.
                system.SetParticles(_mistAll, _mistAllCount);
                Object.Destroy(mistCameraObject);
            }
        }

        // Swaps the live weather mist for the particles beyond the portal's radius
        // (CopyMist); PutBackLiveMist undoes it.
        private bool ShowFarMistOnly(Renderer source)
        {
            if (_mistSystem == null || source == null || source.gameObject != _mistSystem.gameObject)
            {
                return false;
            }

            // The buffer only grows and is at least one long; the live count is saved for
            // PutBackLiveMist. Any renderer other than the mist's own, or a snapshot without saved
            // mist, gets false and no change.
            int liveCount = _mistSystem.particleCount;
            if (_mistLive == null || _mistLive.Length < liveCount)
            {
                _mistLive = new ParticleSystem.Particle[Math.Max(liveCount, 1)];
            }

            _mistLiveCount = _mistSystem.GetParticles(_mistLive);
            _mistSystem.SetParticles(_mistFar, _mistFarCount);
            return true;
        }

        /// <summary>
        /// A count of -1 means nothing is saved, so calling this twice, or without ShowFarMistOnly
        /// before it, changes no particles.
        /// </summary>
        void PutBackLiveMist()
        {
            if (_mistSystem != null && _mistLive != null && _mistLiveCount >= 0)
            {
                _mistSystem.SetParticles(_mistLive, _mistLiveCount);
            }

            _mistLiveCount = -1;
        }

        /// <summary>
        /// After this ShowFarMistOnly always returns false, because the mist system and far
        /// particles are dropped.
        /// </summary>
        void RestoreLiveMist()
        {
            PutBackLiveMist();
            _mistLive = null;
            _mistAll = _mistFar = null;
            _mistSystem = null;
        }

        // The shared empty block handed out by ReadBlock must stay empty.
        internal static bool SharedEmptyPropertiesUntouched => EmptyProperties.isEmpty;
        /// <summary>
        /// The module version id of the assembly that holds ZNet, as 32 hex digits without hyphens;
        /// it differs between builds of that assembly, so archives from another build are rejected.
        /// </summary>
        internal static string GameRevision => typeof(ZNet).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        internal static string RevisionFolder => GameRevision.Substring(0, RevisionFolderLength);
        /// <summary>
        /// A folder matches either the full revision or its first RevisionFolderLength characters;
        /// a shorter or longer prefix does not match.
        /// </summary>
        internal static bool IsRevisionFolder(string name, string revision)
        {
            return name == revision
                || name.Length == RevisionFolderLength
                && revision.StartsWith(name, StringComparison.Ordinal);
        }

        // Runs every save step in one go.
        internal void Save(string directory, string id, string target)
        {
            // With an unlimited budget each step runs straight through; using disposes the
            // enumerator so its finally blocks run even if a step throws.
            using (var steps = SaveSteps(directory, id, target, CaptureBudget.Unlimited))
            {
                while (steps.MoveNext())
                {
                }
            }
        }

        internal int DeferredTextureCopies { get; private set; }
        internal PortalArchive.SaveTimings LastSaveTimings { get; private set; }
        internal static string ArchivePath(string directory, string id)
        {
            // Each ':' in the id becomes '_', since ':' is not allowed in Windows file names;
            // "a:b" gives "a_b.portal".
            return Path.Combine(directory, id.Replace(':', '_') + ".portal");
        }

        // Rebuilds the scene in `layer`, all at once.
        internal static PortalSnapshot Load(string directory, string id, string target,
            int layer, bool prepareForRender = true)
        {
            using (var steps = LoadIncremental(directory, id, target, layer, prepareForRender,
                       double.PositiveInfinity, null))
            {
                // The first non-null value the iterator yields is the finished snapshot; null
                // values are intermediate steps.
                while (steps.MoveNext())
                {
                    if (steps.Current != null)
                    {
                        return steps.Current;
                    }
                }
            }

            throw new InvalidDataException("Portal snapshot load ended without a scene.");
        }

        // Reads only the header's transform.
        internal static bool TryReadArchiveTransform(string path, string id,
            out Vector3 position, out Quaternion rotation)
        {
            return TryReadArchiveHeader(path, id, out position, out rotation, out _);
        }

        /// <summary>
        /// Header layout: the "FrozenPortal" string, an int version accepted from 7 to
        /// ArchiveVersion, the game revision, the id, one string that is skipped, a position vector
        /// and a four-component rotation. Any read or file error gives false; out values are
        /// meaningful only when true is returned.
        /// </summary>
        internal static bool TryReadArchiveHeader(string path, string id,
            out Vector3 position, out Quaternion rotation, out int version)
        {
            position = default;
            rotation = default;
            version = 0;
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadString() != "FrozenPortal")
                    {
                        return false;
                    }

                    version = reader.ReadInt32();
                    if (version < 7 || version > ArchiveVersion
                        || reader.ReadString() != GameRevision || reader.ReadString() != id)
                    {
                        return false;
                    }

                    // Read only to move past it; its value is not used here.
                    reader.ReadString();
                    position = PortalArchive.Vector(reader);
                    var rotationVector = PortalArchive.Vector(reader);
                    rotation = new Quaternion(
                        rotationVector.x, rotationVector.y, rotationVector.z, rotationVector.w);
                    // A position or rotation that is not finite makes the archive unusable.
                    return !float.IsNaN(position.x) && !float.IsInfinity(position.x)
                        && !float.IsNaN(position.y) && !float.IsInfinity(position.y)
                        && !float.IsNaN(position.z) && !float.IsInfinity(position.z)
                        && !float.IsNaN(rotation.x) && !float.IsInfinity(rotation.x)
                        && !float.IsNaN(rotation.y) && !float.IsInfinity(rotation.y)
                        && !float.IsNaN(rotation.z) && !float.IsInfinity(rotation.z)
                        && !float.IsNaN(rotation.w) && !float.IsInfinity(rotation.w);
                }
            }
            catch
            {
                return false;
            }
        }

        // Like TryReadArchiveTransform, but only for archives in the current format version.
        internal static bool TryReadCurrentArchiveTransform(string path, string id,
            out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadString() != "FrozenPortal")
                    {
                        return false;
                    }

                    int version = reader.ReadInt32();
                    // Both tests together accept only a version equal to ArchiveVersion; the file
                    // is then read again for the full header checks.
                    if (version < ArchiveVersion || version > ArchiveVersion)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return TryReadArchiveTransform(path, id, out position, out rotation);
        }

        /// <summary>
        /// Beyond the header check, version 23 and later need the int just before the last byte of
        /// the file to be zero; older archives need PortalSceneChanges.Load to give a value. The
        /// last byte is checked only when weather is requested and the portal is not in an
        /// interior, and then it must be 1.
        /// </summary>
        internal static bool IsCurrentArchive(string path, string id, bool weather = false)
        {
            if (!TryReadCurrentArchiveTransform(path, id, out var position, out _))
            {
                return false;
            }

            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    // Moves past the magic string; the version is read again to choose which check
                    // applies.
                    reader.ReadString();
                    if (reader.ReadInt32() >= 23)
                    {
                        reader.BaseStream.Seek(-5, SeekOrigin.End);
                        if (reader.ReadInt32() != 0)
                        {
                            return false;
                        }
                    }
                    else if (!PortalSceneChanges.Load(path).HasValue)
                    {
                        return false;
                    }

                    if (!weather || Character.InInterior(position))
                    {
                        return true;
                    }

                    reader.BaseStream.Seek(-1, SeekOrigin.End);
                    return reader.ReadByte() == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Field order must match ReadTransform: name, world position, rotation as four components,
        /// then lossy scale.
        /// </summary>
        static void WriteTransform(BinaryWriter w, Transform t)
        {
            w.Write(t.name);
            PortalArchive.Vector(w, t.position);
            var r = t.rotation;
            PortalArchive.Vector(w, new Vector4(r.x, r.y, r.z, r.w));
            PortalArchive.Vector(w, t.lossyScale);
        }

        GameObject ReadTransform(BinaryReader r)
        {
            var name = r.ReadString();
            var position = PortalArchive.Vector(r);
            var rotation = PortalArchive.Vector(r);
            var scale = PortalArchive.Vector(r);
            return CreateStoredTransform(name, position,
                new Quaternion(rotation.x, rotation.y, rotation.z, rotation.w), scale);
        }

        /// <summary>
        /// SetParent with worldPositionStays false, then SetPositionAndRotation, places the object
        /// at the stored world pose under _root, on the snapshot's layer and hidden.
        /// </summary>
        GameObject CreateStoredTransform(string name, Vector3 position,
            Quaternion rotation, Vector3 scale)
        {
            var o = new GameObject(name) { layer = _layer, hideFlags = HideFlags.HideAndDontSave };
            o.transform.SetParent(_root.transform, false);
            o.transform.SetPositionAndRotation(position, rotation);
            o.transform.localScale = scale;
            return o;
        }

        // Name and type of each property the block holds, as the materials' shaders
        // declare it.
        static List<KeyValuePair<string, ShaderPropertyType>> KeptProperties(
            MaterialPropertyBlock block, Material[] materials)
        {
            // When two shaders declare the same name, the later material's type wins; null
            // materials are skipped.
            var types = new Dictionary<string, ShaderPropertyType>();
            foreach (var material in materials)
            {
                if (material == null)
                {
                    continue;
                }

                for (int i = 0; i < material.shader.GetPropertyCount(); i++)
                {
                    types[material.shader.GetPropertyName(i)] = material.shader.GetPropertyType(i);
                }
            }
            // These two names are always looked up with fixed types, so a block that holds them
            // keeps them even when no shader declares them. Any other block property that no
            // shader declares is dropped.
            types["_LodHideDistance"] = ShaderPropertyType.Float;
            types["_ClearedMaskTex"] = ShaderPropertyType.Texture;
            var kept = new List<KeyValuePair<string, ShaderPropertyType>>();
            foreach (var property in types)
            {
                if (block.HasProperty(property.Key))
                {
                    kept.Add(property);
                }
            }
            return kept;
        }

        internal static MaterialPropertyBlock CopyBlockWithout(MaterialPropertyBlock block,
            Material[] materials, params string[] excluded)
        {
            var copy = new MaterialPropertyBlock();
            foreach (var p in KeptProperties(block, materials))
            {
                // Names listed in excluded are not copied.
                if (Array.IndexOf(excluded, p.Key) >= 0)
                {
                    continue;
                }

                // Range and any other unlisted type go to the default case and are copied as
                // floats; a null texture is not copied.
                switch (p.Value)
                {
                case ShaderPropertyType.Texture:
                    if (block.GetTexture(p.Key) != null)
                    {
                        copy.SetTexture(p.Key, block.GetTexture(p.Key));
                    }
                    break;
                case ShaderPropertyType.Color:
                    copy.SetColor(p.Key, block.GetColor(p.Key));
                    break;
                case ShaderPropertyType.Vector:
                    copy.SetVector(p.Key, block.GetVector(p.Key));
                    break;
                case ShaderPropertyType.Int:
                    copy.SetInteger(p.Key, block.GetInteger(p.Key));
                    break;
                default:
                    copy.SetFloat(p.Key, block.GetFloat(p.Key));
                    break;
                }
            }

            return copy;
        }
        /// <summary>
        /// Layout: the property count, then for each one its name, its type as an int and its
        /// value; colors are stored as four-component vectors and textures through the archive,
        /// matching ReadBlock.
        /// </summary>
        static void WriteBlock(BinaryWriter w, PortalArchive archive, MaterialPropertyBlock block, Material[] materials)
        {
            var kept = KeptProperties(block, materials);
            w.Write(kept.Count);
            foreach (var p in kept)
            {
                w.Write(p.Key);
                w.Write((int)p.Value);
                switch (p.Value)
                {
                case ShaderPropertyType.Texture:
                    archive.WriteTexture(w, block.GetTexture(p.Key));
                    break;
                case ShaderPropertyType.Color:
                {
                    var color = block.GetColor(p.Key);
                    PortalArchive.Vector(w, new Vector4(color.r, color.g, color.b, color.a));
                    break;
                }
                case ShaderPropertyType.Vector:
                {
                    PortalArchive.Vector(w, block.GetVector(p.Key));
                    break;
                }
                case ShaderPropertyType.Int:
                    w.Write(block.GetInteger(p.Key));
                    break;
                default:
                    w.Write(block.GetFloat(p.Key));
                    break;
                }
            }
        }

        static MaterialPropertyBlock ReadBlock(BinaryReader r, PortalArchive archive)
        {
            // The count is read through PortalArchive.Count with 1024 as its bound.
            int count = PortalArchive.Count(r, 1024);
            if (count == 0)
            {
                // A count of zero returns the one shared block, which callers must not change; see
                // SharedEmptyPropertiesUntouched and ApplyBackdropTint.
                return EmptyProperties;
            }

            var block = new MaterialPropertyBlock();
            for (int i = 0; i < count; i++)
            {
                var name = r.ReadString();
                switch ((ShaderPropertyType)r.ReadInt32())
                {
                case ShaderPropertyType.Texture:
                    block.SetTexture(name, archive.ReadTexture(r));
                    break;
                case ShaderPropertyType.Color:
                    var color = PortalArchive.Vector(r);
                    block.SetColor(name, new Color(color.x, color.y, color.z, color.w));
                    break;
                case ShaderPropertyType.Vector:
                    block.SetVector(name, PortalArchive.Vector(r));
                    break;
                case ShaderPropertyType.Int:
                    block.SetInteger(name, r.ReadInt32());
                    break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    block.SetFloat(name, r.ReadSingle());
                    break;
                default:
                    // A type value outside the listed cases means the data cannot be read further,
                    // so the whole read fails here.
                    throw new InvalidDataException("Unknown property block type.");
                }
            }

            return block;
        }

        // A baked "Frozen ..." mesh lies in world space near the portal; a stored matrix that
        // moves it far from there is carrying the wrong coordinate system. Backdrops are exempt.
        internal static bool IsMisplacedWorldBake(Mesh mesh, Matrix4x4 stored, Vector3 portal, float radius)
        {
            // Only meshes named "Frozen ..." are judged; backdrop meshes and null meshes always
            // give false.
            if (mesh == null || !mesh.name.StartsWith("Frozen ", StringComparison.Ordinal)
                || mesh.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
            {
                return false;
            }
            
            // Half again the snapshot's own radius plus a margin.
            float limit = radius * 1.5f + 20f;
            // A mesh whose own center is already beyond the limit is not a world bake near the
            // portal, so it is not judged. Example: radius 10 gives a limit of 35; a center 5 from
            // the portal that the stored matrix moves to 40 away is reported as misplaced.
            var localCenter = mesh.bounds.center;
            if ((localCenter - portal).sqrMagnitude > limit * limit)
            {
                return false;
            }

            return (stored.MultiplyPoint3x4(localCenter) - portal).sqrMagnitude > limit * limit;
        }

        /// <summary>
        /// Order must match ReadEnvironment exactly: fog, ambient, reflection settings, 3×9
        /// spherical-harmonics coefficients (color channel by coefficient), reflection texture,
        /// skybox, then every vector, float and texture in array order.
        /// </summary>
        static void WriteEnvironment(BinaryWriter w, PortalArchive archive, PortalEnvironment e)
        {
            w.Write(e.Fog);
            w.Write((int)e.FogMode);
            PortalArchive.Vector(w, e.FogColor);
            w.Write(e.FogDensity);
            w.Write(e.FogStart);
            w.Write(e.FogEnd);
            w.Write((int)e.AmbientMode);
            PortalArchive.Vector(w, e.AmbientLight);
            PortalArchive.Vector(w, e.AmbientSky);
            PortalArchive.Vector(w, e.AmbientEquator);
            PortalArchive.Vector(w, e.AmbientGround);
            w.Write(e.AmbientIntensity);
            w.Write(e.ReflectionIntensity);
            w.Write((int)e.ReflectionMode);
            for (int c = 0; c < 3; c++)
            {
                for (int k = 0; k < 9; k++)
                {
                    w.Write(e.Probe[c, k]);
                }
            }

            archive.WriteTexture(w, e.Reflection);
            archive.WriteMaterial(w, e.Skybox);
            foreach (var v in e.Vectors)
            {
                PortalArchive.Vector(w, v);
            }

            foreach (var f in e.Floats)
            {
                w.Write(f);
            }

            foreach (var t in e.Textures)
            {
                archive.WriteTexture(w, t);
            }
        }

        static PortalEnvironment ReadEnvironment(BinaryReader r, PortalArchive archive)
        {
            var e = new PortalEnvironment
            {
                Fog = r.ReadBoolean(), FogMode = (FogMode)r.ReadInt32(), FogColor = PortalArchive.Vector(r),
                FogDensity = r.ReadSingle(), FogStart = r.ReadSingle(), FogEnd = r.ReadSingle(),
                AmbientMode = (AmbientMode)r.ReadInt32(), AmbientLight = PortalArchive.Vector(r),
                AmbientSky = PortalArchive.Vector(r), AmbientEquator = PortalArchive.Vector(r),
                AmbientGround = PortalArchive.Vector(r), AmbientIntensity = r.ReadSingle(),
                ReflectionIntensity = r.ReadSingle(), ReflectionMode = (DefaultReflectionMode)r.ReadInt32()
            };
            for (int c = 0; c < 3; c++)
            {
                for (int k = 0; k < 9; k++)
                {
                    e.Probe[c, k] = r.ReadSingle();
                }
            }

            e.Reflection = archive.ReadTexture(r);
            e.Skybox = archive.ReadMaterial(r);
            // The reader uses the lengths of the new environment's own arrays, so they must equal
            // the lengths the writer saw.
            for (int i = 0; i < e.Vectors.Length; i++)
            {
                e.Vectors[i] = PortalArchive.Vector(r);
            }

            for (int i = 0; i < e.Floats.Length; i++)
            {
                e.Floats[i] = r.ReadSingle();
            }

            for (int i = 0; i < e.Textures.Length; i++)
            {
                try
                {
                    e.Textures[i] = archive.ReadTexture(r);
                }
                catch (MissingGameTextureException)
                {
                    e.Textures[i] = null;
                }
            }

            return e;
        }


        internal RenderTexture Reflection => _reflection;

        /// <summary>
        /// Throws when disposed; otherwise runs every reflection render step at once.
        /// </summary>
        internal void RenderReflection(Camera camera)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PortalSnapshot));
            }
            using (var steps = RenderReflectionIncremental(camera))
            {
                while (steps.MoveNext())
                {
                }
            }
        }
    }
}
