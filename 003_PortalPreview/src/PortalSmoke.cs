using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Smoke along the portal's outline: soft puffs emitted by hand just outside the outline,
    /// drifting along it and fading in and out over their lifetime. The puff texture is
    /// generated at runtime, and the tunables below are pushed into the material every frame.
    /// </summary>
    internal sealed class PortalSmoke : System.IDisposable
    {
        internal static Color Colour = new Color(0.32f, 0.32f, 0.35f, 1.0f);

        internal static float Opacity = 0.6f;

        internal static float Ambient = 0.483f;

        internal static float Sun = 0.15f;

        private static Texture2D _puff;
        private static Material _material;

        internal static bool Enabled =>
            PortalPreviewPlugin.Cfg != null && PortalPreviewPlugin.Cfg.FrozenPortalEdgeSmoke.Value && PortalShaders.SmokeAvailable;

        private const float BaseRate = 65f;
        private const float Amount = 0.35f;
        private const float SizeMin = 0.3f;
        private const float SizeMax = 0.6f;
        private const float Growth = 1.5f;
        private const float LifeMin = 2.5f;
        private const float LifeMax = 4f;
        private const float BandInner = 1.01f;
        private const float BandOuter = 1.02f;
        private const float DepthSpread = 0.12f;
        private const float Drift = 0.04f;
        private const float Turbulence = 0.05f;
        private const float Softness = 0.15f;

        private readonly GameObject _root;
        private readonly ParticleSystem _system;
        private float _pending;

        internal PortalSmoke()
        {
            _root = new GameObject("Frozen portal edge smoke") { hideFlags = HideFlags.HideAndDontSave };
            _system = _root.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup because settings such as duration can only be
            // changed while the system is not playing. Play is called once every module is set.
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 10f;
            main.startSpeed = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Local space makes live puffs move with the portal transform that Update sets each
            // frame.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 600;

            ParticleSystem.EmissionModule emission = _system.emission;
            emission.enabled = false;                  // particles are emitted by hand

            ParticleSystem.ShapeModule shape = _system.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule colour = _system.colorOverLifetime;
            colour.enabled = true;                          // fade in, hold, fade out
            Gradient fade = new Gradient();
            // Alpha rises to full by a quarter of the lifetime, eases to 0.75 by 70%, then fades
            // to zero. The puffs therefore never pop in or out.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(0.75f, 0.7f), new GradientAlphaKey(0f, 1f),
                });
            colour.color = fade;

            ParticleSystem.SizeOverLifetimeModule size = _system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, Growth));

            ParticleSystem.RotationOverLifetimeModule rotation = _system.rotationOverLifetime;
            rotation.enabled = true;
            // This is a spin speed picked per particle between the two constants, so puffs turn
            // both ways.
            rotation.z = new ParticleSystem.MinMaxCurve(-Amount, Amount);

            ParticleSystem.NoiseModule noise = _system.noise;
            noise.enabled = true;
            noise.frequency = SizeMax;
            noise.scrollSpeed = 0.2f;
            noise.strength = Turbulence;

            ParticleSystemRenderer renderer = _root.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;   // always faced at the camera
            renderer.sortMode = ParticleSystemSortMode.Distance;        // far first, so they overlap
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = SharedMaterial();
            _system.Play();
        }

        /// <summary>
        /// A tuning-log line for the renderer's material (name and shader, plus our tunables).
        /// </summary>
        internal string Describe()
        {
            Material mat = _root.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            string name = mat != null ? $"{mat.name} / {mat.shader.name}" : "none";
            // Reads _material, which the constructor has always set by this point.
            return $"renderer material {name}, same as ours {ReferenceEquals(mat, _material)}, colour {_material.color}, "
                 + $"ambient {_material.GetFloat("_Ambient")}, sun {_material.GetFloat("_Sun")}, "
                 + $"supported {_material.shader.isSupported}, "
                 + $"particles {_system.particleCount}";
        }

        /// <summary>
        /// Follows the portal, pushes the tunables into the material and emits this frame's
        /// share of puffs along the outline, on the side the viewer faces.
        /// </summary>
        internal void Update(Transform portal, PortalShape shape, float progress, Camera viewer)
        {
            _root.transform.SetPositionAndRotation(portal.position, portal.rotation);

            _material.color = Colour;
            _material.SetFloat("_Opacity", Opacity);
            _material.SetFloat("_Ambient", Ambient);
            _material.SetFloat("_Sun", Sun);
            // Soft edges fade puffs where they meet geometry. That needs the camera's depth
            // texture, so without one the fade is switched off.
            _material.SetFloat("_Softness", (viewer.depthTextureMode & DepthTextureMode.Depth) != 0 ? Softness : 0f);

            const float rate = BaseRate * Amount;
            // Fractional puffs carry over between frames. With the Wood perimeter and full
            // progress the rate is 65 × 0.35 = 22.75 puffs a second, so at 60 fps each frame adds
            // about 0.38 and a puff leaves roughly every third frame. An outline twice as long
            // doubles this, and progress at or below 0 adds nothing.
            _pending += rate * shape.Perimeter / PortalShape.Wood.Perimeter * Mathf.Clamp01(progress)
                      * (DeltaOverride ?? Time.deltaTime);
            // Only whole puffs are emitted, and the remainder stays in _pending, so it is always
            // below 1 after this step.
            int count = Mathf.FloorToInt(_pending);
            _pending -= count;
            Vector2[] ring = shape.Outline;

            // Facing a reversed portal (the transform's other side) points this plane's depth the
            // other way, so the same transform coordinate names the face we actually see.
            bool reversed = Vector3.Dot(viewer.transform.position - portal.position, portal.forward) < 0f;
            // The depth offset is signed so that puffs sit in front of the face the viewer is on.
            float depthSign = reversed ? -1 : 1;
            float plane = shape.Plane(reversed);

            ParticleSystem.EmitParams emit = default;
            for (int i = 0; i < count; i++)
            {
                // A side, then a point along it, pushed just outside the outline and
                // drifting along that side.
                int side = Random.Range(0, ring.Length);
                // The modulo joins the last vertex back to the first, which closes the ring.
                // Outline must be non-empty whenever count is above zero.
                Vector2 a = ring[side], b = ring[(side + 1) % ring.Length];
                // Scaling by 1.01 to 1.02 moves the point away from the outline's origin. Because
                // of that it lands just outside only when the origin lies inside the outline.
                // CenterHeight is added afterwards, so the scaling does not change the height.
                Vector2 along = Vector2.Lerp(a, b, Random.value) * Random.Range(BandInner, BandOuter);
                Vector2 tangent = (b - a).normalized;

                float depthOffset = depthSign * Random.Range(0.02f, 0.24f);
                emit.position = new Vector3(along.x, along.y + shape.CenterHeight, plane + depthOffset);
                Vector2 drift = tangent * Random.Range(0.02f, 0.06f);
                emit.velocity = new Vector3(drift.x, drift.y, Random.Range(-0.02f, 0.02f));
                emit.startSize = Random.Range(SizeMin, SizeMax);
                emit.startLifetime = Random.Range(LifeMin, LifeMax);
                // EmitParams rotation is in degrees. It overrides the radian startRotation above.
                emit.rotation = Random.Range(0f, 360f);
                _system.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Advances the live particles without restarting the system, so puffs already emitted are
        /// kept.
        /// </summary>
        internal void Simulate(float seconds) => _system.Simulate(seconds, true, false, false);

        /// <summary>
        /// When set, used in place of Time.deltaTime for the emission count.
        /// </summary>
        internal static float? DeltaOverride;

        /// <summary>
        /// One material, created once and shared by every instance.
        /// </summary>
        private static Material SharedMaterial()
        {
            // Every instance shares one static material, so a tunable pushed by any instance
            // affects them all.
            if (_material != null)
                return _material;

            _material = new Material(PortalShaders.Smoke)
            {
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = Puff(),
            };
            return _material;
        }

        /// <summary>
        /// A soft, torn disc: a round falloff eroded by two octaves of noise, so what remains
        /// is a formless white mass centred in the puff. Generated rather than shipped.
        /// </summary>
        private static Texture2D Puff()
        {
            if (_puff != null)
                return _puff;

            const int size = 128, half = size / 2;
            Texture2D texture = _puff = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            Color32[] pixels = new Color32[size * size];
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Sampling at pixel centres maps the 128 pixels onto -0.992 to 0.992,
                    // symmetric about the centre. For x = 0, u = 0.5 / 64 - 1.
                    float u = (x + 0.5f) / half - 1f, w = (z + 0.5f) / half - 1f;
                    float soft = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + w * w)); // 1 at the centre, 0 at the rim
                    float noise = Mathf.PerlinNoise(x * 0.045f + 3.1f, z * 0.045f + 7.7f) * 0.6f
                                + Mathf.PerlinNoise(x * 0.11f + 11.3f, z * 0.11f + 5.9f) * 0.4f;
                    // A smoothstep of the radial falloff is scaled by noise. The noise is between
                    // 0 and 1, so the scale runs from 0.45 to 1.35, and the clamp keeps alpha at
                    // or below 1 where it exceeds 1.
                    float mass = Mathf.Clamp01(soft * soft * (3f - 2f * soft) * (0.45f + noise * 0.9f));
                    pixels[z * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(mass * 255));
                }
            }
            texture.SetPixels32(pixels);
            // The texture becomes unreadable here, so its pixels cannot be changed later. Puff is
            // cached, so this runs once.
            texture.Apply(true, true); // mipmaps, then no longer readable
            return texture;
        }

        public void Dispose()
        {
            // Destroy takes effect only at the end of the frame. Deactivating first hides the
            // smoke at once.
            _root.SetActive(false);
            Object.Destroy(_root);
        }
    }
}
