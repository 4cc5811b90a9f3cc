/*
 * Counts what one snapshot captures and enforces caps on it. AddRenderer counts each placed
 * renderer and its vertices, while AddMesh counts a mesh's vertices only the first time its
 * identity is seen. When a limit would be exceeded, SnapshotLimitException is thrown, and the
 * message names the setting to raise.
 */
namespace PortalPreview;

/// <summary>Caps the renderers and unique vertices a single snapshot may capture.</summary>
internal sealed class PortalGeometryBudget
{
    internal const int ArchiveRendererLimit = 100_000;
    internal const int ArchiveVertexLimit = 32_000_000;

    private readonly int _rendererLimit, _vertexLimit;
    /// <summary>
    /// Identities of meshes already counted toward UniqueVertices.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _meshes = new();

    internal int Renderers { get; private set; }
    internal long UniqueVertices { get; private set; }
    /// <summary>
    /// Includes the vertices of repeated meshes, so it can exceed UniqueVertices.
    /// </summary>
    internal long PlacedVertices { get; private set; }

    internal PortalGeometryBudget(int renderers, int vertices)
    {
        _rendererLimit = renderers;
        _vertexLimit = vertices;
    }

    internal void AddMesh(int identity, int vertices)
    {
        // A repeated identity is ignored, so shared meshes cost their vertices once.
        if (_meshes.Contains(identity)) return;
        // The check runs before any state changes, so a rejected mesh leaves the totals as they
        // were. For example, with a limit of 1,000 and 900 counted, a 200-vertex mesh gives 1,100
        // and throws.
        if (UniqueVertices + vertices > _vertexLimit)
            throw new SnapshotLimitException(
                $"Snapshot needs {UniqueVertices + vertices:N0} unique vertices; " +
                $"Max unique vertices is {_vertexLimit:N0}. Increase it in [Portal preview].");
        _meshes.Add(identity);
        UniqueVertices += vertices;
    }

    internal void AddRenderer(int identity, int vertices)
    {
        // Checked before incrementing, so with a limit of 3 the fourth call throws. In that case
        // the mesh is not counted either.
        if (Renderers >= _rendererLimit)
            throw new SnapshotLimitException(
                $"Snapshot needs more than {_rendererLimit:N0} renderers. " +
                "Increase Max captured renderers in [Portal preview].");
        AddMesh(identity, vertices);
        Renderers++;
        PlacedVertices += vertices;
    }
}
