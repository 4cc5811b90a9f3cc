/*
 * Clones the weather particle systems of an environment under one hidden root and reshapes them
 * into a thin box over a portal's opening, so the weather drifts out of the portal. Update must
 * run each tick: it rebuilds the clones when the environment, covered state or density changes,
 * moves the root to the portal, picks the face toward the camera and sets shape, velocity and
 * emission. Rebuild filters systems with Wanted, configures each through Add, then spreads a fixed
 * puff rate over the puff emitters. Probe methods serve diagnosis, and Dispose destroys the clones
 * and the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalPreview
{
    // The live climate near a portal, reproduced on the portal's own footprint. The endpoint's EnvSetup
    // carries its weather as particle systems, so mist, snow and ash can present from the portal.
    sealed class PortalAtmosphere : IDisposable
    {
        const float Reach = 2f;
        /// <summary>
        /// Start size caps: ordinary clones shrink to at most 2.5 and distortion clones to 6,
        /// scaled proportionally when larger.
        /// </summary>
        const float MaxSize = 2.5f;
        /// <summary>
        /// Upper bound on each clone's maxParticles; a lower source value is kept.
        /// </summary>
        const int MaxParticles = 400;
        const float DistortionSize = 6f;
        /// <summary>
        /// Fixed emission per second for distortion systems before density scaling, whatever the
        /// source rate.
        /// </summary>
        const float DistortionRate = 2f;
        /// <summary>
        /// Layer given to each clone when zero or more; -1 leaves the cloned layer unchanged.
        /// </summary>
        internal static int ProbeLayer = -1;

        /// <summary>
        /// Per-clone state kept between ticks: Rate is emission per second before the open
        /// fraction, Rise the vertical velocity, Speed the outward drift in metres per second, and
        /// Puff marks emitters sharing the environment's puff budget.
        /// </summary>
        sealed class Emitter
        {
            internal ParticleSystem System;
            internal float Rate;
            internal bool Puff;
            internal ParticleSystem.MinMaxCurve Rise;
            internal float Speed;
        }

        readonly GameObject _root;
        readonly List<Emitter> _emitters = new List<Emitter>();
        EnvSetup _environment;
        bool _covered;
        bool _noMist;
        bool _disposed;

        internal int EmitterCount { get { return _emitters.Count; } }
        internal int ParticleCount
        {
            get
            {
                int n = 0;
                // Destroyed clones compare equal to null in Unity and are skipped.
                foreach (var e in _emitters) if (e.System != null) n += e.System.particleCount;
                return n;
            }
        }
        internal string Environment { get { return _environment?.m_name; } }

        internal PortalAtmosphere()
        {
            _root = new GameObject("Portal atmosphere") { hideFlags = HideFlags.HideAndDontSave };
        }

        float _density = 1f;

        /// <summary>
        /// open is clamped to 0..1 and multiplies emission, so 0 stops new particles while existing
        /// ones live out their lifetime.
        /// </summary>
        internal void Update(Transform portal, PortalShape shape, EnvSetup environment, bool covered, float open, float density = 1f)
        {
            if (_disposed) return;
            // A covered portal is treated as having no environment, so Rebuild clears every
            // emitter.
            if (covered) environment = null;
            density = Mathf.Clamp(density, 0.1f, 20f);
            // _density is stored before Rebuild because Add reads it when computing each rate;
            // rates are fixed at build time, so a density change needs a rebuild.
            if ((environment != _environment || covered != _covered || density != _density))
            { _density = density; Rebuild(environment, covered); }
            if (_emitters.Count == 0 || portal == null) return;
            _root.transform.SetPositionAndRotation(portal.position, portal.rotation);
            Vector3 forward = portal.forward;
            // Particles flow out of the portal on the side the viewer stands on.
            Camera camera = Utils.GetMainCamera();
            bool front;
            float sign;
            if (camera != null)
            {
                float facing = Vector3.Dot(camera.transform.position - portal.position, forward);
                // Within 5 cm of the portal plane the previous side is kept, so a camera standing
                // in the opening does not flip the emitters every tick.
                if (Mathf.Abs(facing) > 0.05f) _outFront = facing > 0f;
            }
            front = _outFront;
            sign = front ? 1f : -1f;
            foreach (var emitter in _emitters)
            {
                if (emitter.System == null) continue;
                float plane = front ? shape.FrontPlane : shape.BackPlane;
                var sh = emitter.System.shape;
                // The box sits on the chosen face, 5 cm further out, e.g. front plane 0.3 gives z
                // 0.35 and back plane -0.3 with sign -1 gives -0.35.
                sh.position = new Vector3(0f, shape.CenterHeight, plane + sign * 0.05f);
                sh.scale = new Vector3(shape.Width, shape.Height, 0.05f);
                // Drift is set in world space from the portal's forward axis, so x and z carry the
                // outward flow and y the source's rise.
                Vector3 flow = forward * (sign * emitter.Speed);
                var vx = emitter.System.velocityOverLifetime;
                vx.enabled = true; vx.space = ParticleSystemSimulationSpace.World;
                vx.x = Same(emitter.Rise, flow.x);
                vx.y = emitter.Rise;
                vx.z = Same(emitter.Rise, flow.z);
                var em = emitter.System.emission;
                // e.g. a rate of 5 with the portal half open gives 2.5 particles per second.
                em.rateOverTimeMultiplier = emitter.Rate * Mathf.Clamp01(open);
            }
        }
        // Velocity-over-lifetime axes share one curve mode, so each axis mirrors the rise curve's mode.
        static ParticleSystem.MinMaxCurve Same(ParticleSystem.MinMaxCurve pattern, float value)
        {
            // After Add, rise is always Constant or TwoConstants, so these two cases cover it.
            if (pattern.mode == ParticleSystemCurveMode.TwoConstants)
                return new ParticleSystem.MinMaxCurve(value, value);
            return new ParticleSystem.MinMaxCurve(value);
        }

        void Rebuild(EnvSetup environment, bool covered)
        {
            Clear();
            _environment = environment;
            _covered = covered;
            // A null environment or particle list leaves the atmosphere empty, with the input
            // recorded so the same input does not rebuild again.
            if (environment?.m_psystems == null) return;
            // For environments whose names start with Ashlands or equal Fader, Add drops large
            // non-distortion systems.
            _noMist = environment.m_name.StartsWith("Ashlands", StringComparison.OrdinalIgnoreCase)
                      || environment.m_name.Equals("Fader", StringComparison.OrdinalIgnoreCase);
            // Emitters are built while the root is inactive.
            _root.SetActive(false);
            // A failure part way drops every emitter built so far, so no partial weather remains;
            // the root is reactivated in any case.
            try
            {
                foreach (var source in environment.m_psystems)
                {
                    if (source == null) continue;
                    foreach (var component in source.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (!Wanted(component)) continue;
                        Add(component);
                    }
                }
            }
            catch (Exception ex)
            {
                PortalPreviewPlugin.DiagWarning("[portal preview] Weather of " + environment.m_name
                                                + " could not come out of a portal: " + ex.Message);
                Clear();
            }
            finally { _root.SetActive(true); }
            // Total puff rate held constant over an environment's puff count.
            int puffs = _emitters.FindAll(e => e.Puff).Count;
            foreach (var e in _emitters)
                if (e.Puff) e.Rate = PuffRate * _density / puffs;
            if (_emitters.Count > 0)
                PortalPreviewPlugin.Diag($"[portal preview] Portal atmosphere: {environment.m_name}, {_emitters.Count} emitters "
                                         + "(" + string.Join(", ", _emitters.ConvertAll(e => e.System.name)) + ")");
        }

        /// <summary>
        /// Accepts a system only if its name avoids the rain, splash, distant, whirl and spawner
        /// patterns, no ancestor up to the scene root is named GroundMist, it does not both collide
        /// and spawn sub-emitters, and it has a material and renders other than as meshes.
        /// </summary>
        static bool Wanted(ParticleSystem source)
        {
            string name = source.name.ToLowerInvariant();
            if (name.StartsWith("rain", StringComparison.Ordinal) || name.Contains("splash")
                || name.Contains("distant") || name.Contains("whirl") || name.Contains("spawner")) return false;
            for (var t = source.transform; t != null; t = t.parent)
                if (t.name.Equals("GroundMist", StringComparison.OrdinalIgnoreCase)) return false;
            // Systems that collide and spawn sub-emitters are left out.
            if (source.collision.enabled && source.subEmitters.enabled && source.subEmitters.subEmittersCount > 0)
                return false;
            var renderer = source.GetComponent<ParticleSystemRenderer>();
            return renderer != null && renderer.sharedMaterial != null
                   && renderer.renderMode != ParticleSystemRenderMode.Mesh;
        }

        const float PuffRate = 0.6f;

        /// <summary>
        /// Constant modes multiply the values and curve modes the curveMultiplier, e.g. a constant
        /// start size 10 capped at 2.5 uses factor 0.25 and becomes 2.5.
        /// </summary>
        static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(curve.constant * factor);
                case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(curve.constantMin * factor, curve.constantMax * factor);
                default: curve.curveMultiplier *= factor; return curve;
            }
        }

        /// <summary>
        /// Measure used for the caps: the higher constant, or the curve multiplier for curve modes.
        /// </summary>
        static float Largest(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: return curve.constant;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(curve.constantMin, curve.constantMax);
                default: return curve.curveMultiplier;
            }
        }

        void Add(ParticleSystem source)
        {
            // The clone's local transform is reset, so its placement comes only from the shape
            // module Update sets each tick.
            var go = UnityEngine.Object.Instantiate(source.gameObject, _root.transform, false);
            go.name = source.name;
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one; // the emitter is sized to the opening, offset follows it
            var emitter = go.GetComponent<ParticleSystem>();
            // Sub-emitters, child objects and scripts are removed from the clone.
            var subEmitters = emitter.subEmitters;
            subEmitters.enabled = false;
            // Children are destroyed from the last index down, since each DestroyImmediate shifts
            // the indices after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (var behaviour in go.GetComponents<MonoBehaviour>())
                UnityEngine.Object.DestroyImmediate(behaviour);
            // Clears any particles the clone carried over before it is reconfigured.
            emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Read from the source before the clone is changed.
            var sourceShape = source.shape;
            var main = emitter.main;
            float sourceRate = source.emission.rateOverTimeMultiplier, sourceSize = Largest(source.main.startSize);
            // A source start size of 5 or more marks a puff system.
            bool puff = sourceSize >= 5f;
            // Where mist is unwanted, large non-distortion systems are dropped.
            if (_noMist && puff && source.name.IndexOf("distortion", StringComparison.OrdinalIgnoreCase) < 0)
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                return;
            }
            float area = EmitterArea(sourceShape);
            bool distortion = source.name.ToLowerInvariant().Contains("distortion");
            main.simulationSpace = ParticleSystemSimulationSpace.World; // particles stay where they spawned
            main.loop = true; main.prewarm = false; main.playOnAwake = true;
            main.maxParticles = Mathf.Min(main.maxParticles, MaxParticles);
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Zero start speed leaves all motion to the velocity-over-lifetime values set in
            // Update.
            main.startSpeedMultiplier = 0f;
            float sourceMaxSize = Largest(main.startSize);
            float sizeCap = distortion ? DistortionSize : MaxSize;
            // e.g. a distortion system of size 12 is scaled by 6/12 to 6.
            if (sourceMaxSize > sizeCap) main.startSize = Scaled(main.startSize, sizeCap / sourceMaxSize);

            var shape = emitter.shape;
            // The forward offset and width/height scale are applied per tick.
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.rotation = Vector3.zero;
            shape.randomDirectionAmount = 0f;
            shape.sphericalDirectionAmount = 0f;
            shape.alignToDirection = false;
            var emission = emitter.emission;
            emission.enabled = true;
            // Bursts are removed so only the steady rate set in Update emits.
            emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
            var collision = emitter.collision; collision.enabled = false;
            var trigger = emitter.trigger; trigger.enabled = false;
            var lights = emitter.lights; lights.enabled = false;
            var vel = source.velocityOverLifetime;
            var rise = vel.enabled ? vel.y
                     : new ParticleSystem.MinMaxCurve(0f);
            // Curve modes are reduced to a constant: the value at mid lifetime times the
            // multiplier, from curveMax when present, else 0.
            if (rise.mode != ParticleSystemCurveMode.Constant && rise.mode != ParticleSystemCurveMode.TwoConstants)
            {
                float mid = rise.curveMultiplier * (rise.curveMax ?? rise.curve)?.Evaluate(0.5f) ?? 0f;
                rise = new ParticleSystem.MinMaxCurve(mid);
            }

            const float drift = 0.4f; // m/s
            const float reach = 5f;
            // cap works out to 5 seconds, e.g. a lifetime of 12 is scaled by 5/12.
            float cap = Mathf.Max(0.5f, reach);
            float lifetime = Largest(main.startLifetime);
            if (lifetime > cap) main.startLifetime = Scaled(main.startLifetime, cap / lifetime);
            const float columnHeight = 5.72f;
            // Distortion takes 2 per second, puff or non-emitting sources 0.6, others the source
            // rate times 5.72 over the source area; e.g. rate 50 over area 100 gives 2.86, raised
            // below to 5, or to 20 when start size is under 0.2, then scaled by density and
            // clamped to 0.3..400.
            float rate = distortion ? DistortionRate
                       : puff || sourceRate <= 0f ? PuffRate
                       : sourceRate * columnHeight / Mathf.Max(1f, area);
            if (!puff && !distortion) rate = Mathf.Max(rate, Largest(source.main.startSize) < 0.2f ? 20f : 5f);
            rate = Mathf.Clamp(rate * _density, 0.3f, 400f);
            if (ProbeLayer >= 0) go.layer = ProbeLayer;
            // Play is called while Rebuild keeps the root inactive, so emission starts once the
            // root is reactivated.
            emitter.Play(true);
            // Puff excludes distortion systems even when their source rate is zero.
            _emitters.Add(new Emitter { System = emitter, Rate = rate, Puff = (puff || sourceRate <= 0f) && !distortion, Rise = rise, Speed = drift });
        }

        /// <summary>
        /// Box-like shapes take their largest face, e.g. scale 10×2×4 gives max(20, 40, 8) = 40;
        /// other shapes a circle of radius times the largest scale, at least 0.5; a disabled shape
        /// counts as 1.
        /// </summary>
        static float EmitterArea(ParticleSystem.ShapeModule shape)
        {
            if (!shape.enabled) return 1f;
            // The largest dimension scales the radius of round shapes.
            Vector3 s = shape.scale;
            float linear = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            switch (shape.shapeType)
            {
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                case ParticleSystemShapeType.Rectangle:
                    float width = Mathf.Abs(s.x), height = Mathf.Abs(s.y), depth = Mathf.Abs(s.z);
                    return Mathf.Max(width * height, Mathf.Max(width * depth, height * depth));
                default:
                    float radius = Mathf.Max(0.5f, shape.radius * linear);
                    return Mathf.PI * radius * radius;
            }
        }

        /// <summary>
        /// Advances each clone by the given seconds without its children, without restarting and
        /// without a fixed time step.
        /// </summary>
        internal void ProbeSimulate(float seconds)
        {
            foreach (var emitter in _emitters)
                if (emitter.System != null) emitter.System.Simulate(seconds, false, false, false);
        }

        // Diagnosis only: the source environment's particle parameters, before anything is changed,
        // for comparing measured coverage between conditions.
        internal static string ProbeSources(EnvSetup environment)
        {
            // Lifetime and size print constantMin and constantMax whatever the curve mode.
            var lines = new System.Collections.Generic.List<string>();
            foreach (var source in environment.m_psystems)
                if (source != null)
                    foreach (var system in source.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var main = system.main; var shape = system.shape;
                        var size = system.sizeOverLifetime; var vel = system.velocityOverLifetime;
                        var renderer = system.GetComponent<ParticleSystemRenderer>();
                        Shader shader = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.shader : null;
                        lines.Add($"    {source.name}/{system.name}: wanted {Wanted(system)}; shape "
                                  + $"{shape.shapeType} radius {shape.radius:F1} scale {shape.scale} "
                                  + $"at {system.transform.localPosition}; rate {system.emission.rateOverTimeMultiplier:F0} "
                                  + $"life {main.startLifetime.constantMin:F1}-{main.startLifetime.constantMax:F1} "
                                  + $"size {main.startSize.constantMin:F2}-{main.startSize.constantMax:F2} (x{main.startSizeMultiplier:F2}) "
                                  + $"growth {(size.enabled ? size.sizeMultiplier.ToString("F2") : "none")} "
                                  + $"speed {main.startSpeed.constantMax:F1} gravity {main.gravityModifierMultiplier:F2} "
                                  + $"velocity {(vel.enabled ? $"{vel.x.constantMax:F1},{vel.y.constantMax:F1},{vel.z.constantMax:F1} {vel.space}" : "none")} "
                                  + $"render {renderer?.renderMode} shader {shader?.name} supported {shader?.isSupported}");
                    }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A negative index shows every emitter again; any other index leaves only that emitter's
        /// renderer on, while all keep simulating.
        /// </summary>
        internal void ProbeSolo(int index)
        {
            for (int i = 0; i < _emitters.Count; i++)
                if (_emitters[i].System != null)
                    _emitters[i].System.GetComponent<ParticleSystemRenderer>().enabled = index < 0 || index == i;
        }

        /// <summary>
        /// One entry per emitter: name, puff marker, base rate per second and live particle count.
        /// </summary>
        internal string ProbeDescribe()
        {
            return string.Join(", ", _emitters.ConvertAll(e => $"{e.System.name}{(e.Puff ? " puff" : "")} {e.Rate:F2}/s {e.System.particleCount}"));
        }

        /// <summary>
        /// Clones are deactivated before Destroy because Destroy completes at the end of the frame;
        /// deactivating hides them at once.
        /// </summary>
        void Clear()
        {
            foreach (var emitter in _emitters)
                if (emitter.System != null)
                { emitter.System.gameObject.SetActive(false); UnityEngine.Object.Destroy(emitter.System.gameObject); }
            _emitters.Clear();
        }

        /// <summary>
        /// Side last chosen for emission; starts at the front and changes only when the camera is
        /// clearly off the plane.
        /// </summary>
        bool _outFront = true;

        /// <summary>
        /// Repeat calls do nothing, and after it Update returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Clear();
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
        }
    }
}
