/*
 * Geometry and asset helpers for drawing a portal view. MapEye carries the player's eye through
 * the entry and exit frames. Configure turns that eye and the opening's size into tangent extents,
 * and ConfigureTangents sets the camera's pose, clip planes and an off-axis Frustum matrix from
 * them. Opening builds a fan mesh over an outline. SurfaceMaterial and FeatherMaterial make the
 * opaque and alpha-blended materials that show a captured image, and SurfacePass chooses which
 * pass to draw them with. FindShader resolves shader names, taking three names from the embedded
 * bundle and choosing among duplicate loaded shaders by how many materials use each.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Pure aperture-projection facts. Owning an off-axis projection matrix lets Unity retain culling.
    /// </summary>
    internal static class PortalProjection
    {
        internal static readonly Quaternion HalfTurn = Quaternion.Euler(0f, 180f, 0f);

        /// <summary>Map the player camera through the two yaw-180 portal basis changes.</summary>
        public static Vector3 MapEye(Vector3 eye, Vector3 entry, Quaternion entryRotation, Vector3 exit, Quaternion exitRotation)
        {
            // Expresses the eye in the entry's local frame, turns it 180 degrees about y, then
            // places it in the exit's frame. Example: local (0,0,2) becomes (0,0,-2), that is 2
            // units along the exit's local -z.
            return exit + (exitRotation * (HalfTurn * (Quaternion.Inverse(entryRotation) * (eye - entry))));
        }

        /// <summary>Pull the eye toward the opening by the given factor to widen the view.</summary>
        public static Vector3 WidenEye(Vector3 eye, Vector3 center, float fieldOfView)
        {
            // Written as a negated test so that NaN, like any factor of 1 or less, returns the eye
            // unchanged. Example: a factor of 2 moves an eye 4 units from the centre to 2 units.
            if (!(fieldOfView > 1f)) return eye;
            return center + ((eye - center) / fieldOfView);
        }

        public static bool Configure(Camera camera, Vector3 eye, Vector3 center, Quaternion rotation,
            float width, float height, float far)
        {
            // Eye in the opening's local frame; distance is positive only when the eye is on the
            // opening's -z side.
            Vector3 local = Quaternion.Inverse(rotation) * (eye - center);
            float distance = -local.z;
            // Rejects an eye closer than 3 cm, or on the other side, and any zero or negative
            // size, returning false so the caller keeps its previous setup.
            if (distance < 0.03f || width <= 0f || height <= 0f) return false;
            // The edges of the opening, offset by the eye's sideways position and divided by
            // distance, give the left, right, bottom and top tangents. Example: width 2, local.x
            // 0.5 and distance 2 give a left tangent of -0.75 and a right tangent of 0.25.
            return ConfigureTangents(camera, eye, rotation, distance,
                new Vector4((-width / 2f - local.x) / distance, (width / 2f - local.x) / distance,
                    (-height / 2f - local.y) / distance, (height / 2f - local.y) / distance), far);
        }

        /// <summary>Project through the given tangent rectangle with the near plane just past the opening.</summary>
        internal static bool ConfigureTangents(Camera camera, Vector3 eye, Quaternion rotation, float distance,
            Vector4 tangents, float far)
        {
            // Also rejects empty or inverted tangent rectangles, which Frustum could not use.
            if (distance < 0.03f || tangents.x >= tangents.y || tangents.z >= tangents.w) return false;

            camera.transform.SetPositionAndRotation(eye, rotation);
            // Placing the near plane 1 cm beyond the opening plane clips everything on the eye's
            // side of the portal.
            float near = Mathf.Max(0.01f, distance + 0.01f);
            camera.nearClipPlane = near;
            // Keeps the far plane at least 1 unit beyond the near plane, even when far is small or
            // zero.
            camera.farClipPlane = Mathf.Max(far, near + 1f);
            // Tangents scaled by near give the frustum edges on the near plane. Example: a left
            // tangent of -0.75 at near 2.01 gives -1.5075.
            camera.projectionMatrix = Matrix4x4.Frustum(tangents.x * near, tangents.y * near,
                tangents.z * near, tangents.w * near, near, camera.farClipPlane);
            return true;
        }

        /// <summary>An elliptical fan mesh filling the opening.</summary>
        public static Mesh Opening(float width, float height)
        {
            // The 48 rim points lie on an ellipse with semi-axes width/2 and height/2.
            const int segments = 48;
            Vector2[] outline = new Vector2[segments];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                outline[i] = new Vector2(Mathf.Cos(angle) * width / 2f, Mathf.Sin(angle) * height / 2f);
            }
            return Opening(outline, width, height);
        }

        internal static Mesh Opening(Vector2[] outline, float width, float height)
        {
            int rim = outline.Length;
            Vector3[] vertices = new Vector3[rim + 1];
            Vector2[] uvs = new Vector2[rim + 1];
            Color[] colors = new Color[rim + 1];
            // One triangle per rim point, all sharing vertex 0 at the local origin.
            int[] triangles = new int[rim * 3];
            uvs[0] = new Vector2(0.5f, 0.5f);
            colors[0] = Color.white;
            for (int i = 0; i < rim; i++)
            {
                float x = outline[i].x, y = outline[i].y;
                vertices[i + 1] = new Vector3(x, y, 0f);
                colors[i + 1] = Color.white;
                // U runs opposite to x: x = width/2 maps to U = 0 and x = -width/2 to U = 1.
                uvs[i + 1] = new Vector2(0.5f - (x / width), 0.5f + (y / height));
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                // Wraps so that the last triangle closes on vertex 1. Example: with 48 points, i =
                // 47 gives (48 % 48) + 1 = 1.
                triangles[i * 3 + 2] = (i + 1) % rim + 1;
            }
            Mesh mesh = new Mesh();
            try
            {
                mesh.name = "Frozen portal opening";
                mesh.vertices = vertices;
                mesh.uv = uvs;
                mesh.colors = colors;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                return mesh;
            }
            catch
            {
                // Destroys the half-built mesh before rethrowing, so a failure does not leave it
                // behind.
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
        }

        /// <summary>The standard wooden portal opening.</summary>
        public static Mesh WoodOpening()
        {
            return PortalShape.Wood.Opening();
        }

        /// <summary>The destination image as an opaque surface material.</summary>
        public static Material SurfaceMaterial(Texture image)
        {
            // Goes through FindShader, so a duplicate loaded copy can be chosen when Shader.Find
            // does not return a supported one.
            Shader shader = FindShader("Particles/Standard Unlit");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("The bundled Particles/Standard Unlit shader is unavailable.");
            Material material = new Material(shader);
            try
            {
                material.mainTexture = image;
                material.color = Color.white;
                // HideAndDontSave means Unity will not unload this material on its own; the owner
                // must destroy it.
                material.hideFlags = HideFlags.HideAndDontSave;
                // Opaque queue with standard mode 0 and ZWrite on.
                material.renderQueue = 2000;
                material.SetFloat("_Mode", 0f);
                material.SetInt("_SrcBlend", 1);
                material.SetInt("_DstBlend", 0);
                material.SetInt("_ZWrite", 1);
                // Back-face culling.
                material.SetInt("_Cull", 2);
                material.SetFloat("_SoftParticlesEnabled", 0f);
                material.SetFloat("_CameraFadingEnabled", 0f);
                material.SetFloat("_DistortionEnabled", 0f);
                material.SetOverrideTag("RenderType", "Opaque");
                return material;
            }
            catch
            {
                UnityEngine.Object.Destroy(material);
                throw;
            }
        }

        /// <summary>Alpha-blended variant of the surface material for the soft edge.</summary>
        public static Material FeatherMaterial(Texture image)
        {
            // Starts from the opaque material, so it has the same shader, texture and colour, then
            // overrides the blending state.
            Material material = SurfaceMaterial(image);
            try
            {
                material.name = "Frozen portal soft spiral edge";
                material.SetFloat("_Mode", 2f);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.SetOverrideTag("RenderType", "Transparent");
                // The transparent queue, so the edge is drawn after the opaque surface at 2000.
                material.renderQueue = 3000;
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.DisableKeyword("_ALPHAMODULATE_ON");
                return material;
            }
            catch
            {
                UnityEngine.Object.Destroy(material);
                throw;
            }
        }

        internal static Shader FindShader(string name)
        {
            // The bundled shaders are returned from PortalShaders and never searched for by name.
            if (name == "PortalPreview/FrozenWater") return PortalShaders.Water;
            if (name == "PortalPreview/WaterMask") return PortalShaders.WaterMask;
            if (name == "PortalPreview/Backdrop") return PortalShaders.Backdrop;
            Shader exact = Shader.Find(name);
            if (exact != null && exact.isSupported) return exact;

            List<Shader> copies = new List<Shader>();
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (shader.name == name && shader.isSupported) copies.Add(shader);
            }
            // No supported copy returns null, and exactly one returns that copy without counting
            // materials.
            if (copies.Count <= 1) return copies.Count == 1 ? copies[0] : null;
            return MostUsed(copies);
        }

        /// <summary>
        /// Counts the loaded materials that use each copy. Ties, including all-zero counts, keep
        /// the earliest copy in the list.
        /// </summary>
        private static Shader MostUsed(List<Shader> copies)
        {
            int[] counts = new int[copies.Count];
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                int index = copies.IndexOf(material.shader);
                if (index >= 0) counts[index]++;
            }
            int best = 0;
            for (int i = 1; i < counts.Length; i++)
            {
                if (counts[i] > counts[best]) best = i;
            }
            return copies[best];
        }

        internal static int SurfacePass(Material material)
        {
            UnityEngine.Rendering.ShaderTagId lightMode = new UnityEngine.Rendering.ShaderTagId("LightMode");
            for (int i = 0; i < material.passCount; i++)
            {
                // A pass tagged ForwardBase is preferred wherever it sits.
                if (material.shader.FindPassTagValue(i, lightMode).name == "ForwardBase") return i;
            }
            // Otherwise the particle shader's colour pass is its last one.
            if (material.shader.name == "Particles/Standard Unlit" && material.passCount > 0) return material.passCount - 1;
            // A single-pass shader uses pass 0; anything else with no identifiable colour pass
            // throws.
            if (material.passCount == 1) return 0;
            throw new InvalidOperationException("Portal surface shader has no colour pass.");
        }
    }
}
