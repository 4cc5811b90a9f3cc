using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// The spiral reveal of one view's opening. Each spoke of the outline grows out from the
    /// centre in turn, anticlockwise from the right, so at a progress between 0 and 1 the shown
    /// edge runs as a spiral, with a soft band beyond it. Progress 0 shows nothing and 1 the whole
    /// opening. The shader spiral draws the whole opening instead and cuts it in the shader.
    /// </summary>
    internal sealed class PortalSpiral : System.IDisposable
    {
        /// <summary>
        /// How much later the last spoke starts than the first, in whole reveals: with 1 the
        /// first spoke is complete at half the progress, the last starts there.
        /// </summary>
        private const float Lag = 1f;

        /// <summary>
        /// Width of the soft band beyond the shown edge, as a share of each spoke.
        /// </summary>
        private const float Feather = 0.15f;

        private float _progress = -1f;

        internal PortalShape Shape { get; }

        /// <summary>
        /// The part of the opening shown at the current progress, mapped like the opening.
        /// </summary>
        internal Mesh Mesh { get; }

        /// <summary>
        /// The band beyond the shown edge, fading from opaque to clear; empty at 0 and 1.
        /// </summary>
        internal Mesh FeatherMesh { get; }

        /// <summary>
        /// The whole opening, for the shader spiral.
        /// </summary>
        internal Mesh ReconstructionMesh { get; }

        internal PortalSpiral(PortalShape shape)
        {
            Shape = shape;
            Mesh = new Mesh { name = "Frozen portal spiral", hideFlags = HideFlags.HideAndDontSave };
            FeatherMesh = new Mesh { name = "Frozen portal soft spiral edge", hideFlags = HideFlags.HideAndDontSave };
            ReconstructionMesh = shape.Opening();
            ReconstructionMesh.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Rebuilds the shown part and its band for a progress, clamped to 0..1; the same
        /// progress again changes nothing.
        /// </summary>
        internal void SetProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            if (progress == _progress) return;
            _progress = progress;
            Mesh.Clear();
            FeatherMesh.Clear();
            if (progress <= 0f) return;

            Vector2[] outline = Shape.Outline;
            int rim = outline.Length;
            // Vertex 0 is the centre; spoke i ends at vertex i + 1, as in the opening's fan.
            var shown = new Vector3[rim + 1];
            var white = new Color[rim + 1];
            white[0] = Color.white;
            var inner = new Vector3[rim];
            var outer = new Vector3[rim];
            for (int i = 0; i < rim; i++)
            {
                float reach = Mathf.Clamp01(progress * (1f + Lag) - Lag * i / rim);
                inner[i] = outline[i] * reach;
                outer[i] = outline[i] * Mathf.Min(1f, reach + Feather);
                shown[i + 1] = inner[i];
                white[i + 1] = Color.white;
            }
            var fan = new int[rim * 3];
            for (int i = 0; i < rim; i++)
            {
                fan[i * 3] = 0;
                fan[i * 3 + 1] = i + 1;
                fan[i * 3 + 2] = (i + 1) % rim + 1;
            }
            Fill(Mesh, shown, white, fan);
            if (progress >= 1f) return;

            // The band: spoke i's inner point at 2i, opaque, and its outer point at 2i + 1, clear.
            var band = new Vector3[rim * 2];
            var colors = new Color[band.Length];
            var strip = new int[rim * 6];
            for (int i = 0; i < rim; i++)
            {
                int next = (i + 1) % rim;
                band[2 * i] = inner[i];
                band[2 * i + 1] = outer[i];
                colors[2 * i] = Color.white;
                colors[2 * i + 1] = new Color(1f, 1f, 1f, 0f);
                strip[i * 6] = 2 * i; strip[i * 6 + 1] = 2 * i + 1; strip[i * 6 + 2] = 2 * next + 1;
                strip[i * 6 + 3] = 2 * i; strip[i * 6 + 4] = 2 * next + 1; strip[i * 6 + 5] = 2 * next;
            }
            Fill(FeatherMesh, band, colors, strip);
        }

        /// <summary>
        /// Sets a mesh's vertices with the opening's UVs, so the image stays in place as the mesh
        /// grows.
        /// </summary>
        private void Fill(Mesh mesh, Vector3[] vertices, Color[] colors, int[] triangles)
        {
            var uvs = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                // U is mirrored as in the opening, so the picture reads the same way.
                uvs[i] = new Vector2(0.5f - vertices[i].x / Shape.Width, 0.5f + vertices[i].y / Shape.Height);
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }

        public void Dispose()
        {
            Object.Destroy(Mesh);
            Object.Destroy(FeatherMesh);
            Object.Destroy(ReconstructionMesh);
        }
    }
}
