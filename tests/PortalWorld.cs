using System.Collections.Generic;
using System.Linq;
using PortalPreview;
using UnityEngine;

/// <summary>
/// A small world on the game stand-in, built as the game builds one: the session, the local player near the
/// entry portal, a main camera, and objects with meshes, materials and textures around the exit.
/// </summary>
sealed class PortalWorld : System.IDisposable
{
    public ZNet Net;
    public Player Player;
    public Camera Camera;
    public TeleportWorld Entry, Exit;
    public readonly List<GameObject> NearExit = new(), FarFromExit = new();

    public static readonly Vector3 EntryAt = new(0f, 30f, 0f), ExitAt = new(500f, 40f, 300f);
    static long s_worlds;

    /// <summary>Where this world's saved scenes go.</summary>
    public string ArchiveDirectory => System.IO.Directory.GetDirectories(System.IO.Path.Combine(FrozenPortals.SnapshotRoot, Net.GetWorldUID().ToString())).Single();
    public string ExitArchive => System.IO.Path.Combine(ArchiveDirectory, "1_1.portal");

    public static PortalWorld Build(string tag = "home")
    {
        PortalPreviewStart.Plugin();
        PortalWorld world = new();
        PortalPreviewPlugin.Verbose = true;
        world.Net = Start.Spawn<ZNet>(n => { n.m_worldName = "TestWorld"; n.m_worldUID = 1000 + ++s_worlds; });
        Start.Spawn<ZNetScene>();
        Start.Spawn<Hud>();
        world.Camera = Start.Spawn<Camera>(c => { c.tag = "MainCamera"; c.transform.position = EntryAt + new Vector3(0f, 1.8f, -6f); });
        world.Exit = Portal(ExitAt, Quaternion.Euler(0f, 90f, 0f), tag);
        for (int i = 0; i < 4; i++) world.NearExit.Add(Thing("near" + i, ExitAt + new Vector3(3f + i * 4f, 0f, 2f), new Color(i / 4f, 1f - i / 4f, 0.5f, 1f)));
        world.FarFromExit.Add(Thing("far", ExitAt + new Vector3(400f, 0f, 0f), Color.red));
        world.Entry = Portal(EntryAt, Quaternion.identity, tag);
        world.Player = Start.Spawn<Player>(p => p.transform.position = EntryAt + new Vector3(0f, 0f, -5f));
        world.Player.OnSpawned();
        return world;
    }

    public static TeleportWorld Portal(Vector3 position, Quaternion rotation, string tag)
    {
        TeleportWorld portal = null;
        GameObject go = new("portal_wood");
        go.SetActive(false);
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<ZNetView>();
        portal = go.AddComponent<TeleportWorld>();
        go.SetActive(true);
        portal.SetText(tag);
        return portal;
    }

    public static GameObject Thing(string name, Vector3 position, Color color)
    {
        GameObject go = new(name);
        go.transform.position = position;
        Mesh mesh = new() { name = name + " mesh" };
        mesh.vertices = [new(-1, 0, 0), new(1, 0, 0), new(0, 2, 0), new(0, 0, 1)];
        mesh.triangles = [0, 1, 2, 0, 2, 3, 1, 3, 2, 0, 3, 1];
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Texture2D texture = new(4, 4) { name = name + " texture" };
        texture.SetPixels(Enumerable.Repeat(color, 16).ToArray());
        texture.Apply();
        Material material = new(Shader.Find("Standard")) { name = name + " material", mainTexture = texture, color = color };
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>The local player goes through the entry and stays at the exit until the teleport is over.</summary>
    public void VisitExit() => Travel(Entry);

    /// <summary>The local player comes back through the exit.</summary>
    public void ReturnToEntry() => Travel(Exit);

    void Travel(TeleportWorld portal)
    {
        portal.Teleport(Player);
        Frames(120);
        Camera.transform.position = Player.transform.position + new Vector3(0f, 1.8f, 0f) - Player.transform.forward * 4f;
        Camera.transform.rotation = Player.transform.rotation;
        Frames(80);
    }

    /// <summary>The log lines written while the action ran.</summary>
    public static List<string> Logged(System.Action action)
    {
        int from = Start.Log.Count;
        action();
        return Start.Log.Skip(from).ToList();
    }

    /// <summary>Runs frames until a line with the text is logged, or 30 s pass: loads and captures finish on worker threads, in real time.</summary>
    public void FramesUntilLogged(string text)
    {
        int from = Start.Log.Count;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!Start.Log.Skip(from).Any(line => line.Contains(text)) && clock.Elapsed.TotalSeconds < 30)
        {
            System.Threading.Thread.Sleep(1);
            Frames(5);
        }
    }

    public void Frames(int count, float seconds = 0.05f)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.SkipRealtime(seconds);
            EngineLoop.RunFrame(seconds);
        }
    }

    public void Dispose() => Destroy();

    public void Destroy()
    {
        foreach (Object o in new Object[] { Net, Player, Camera, Entry, Exit, ZNetScene.instance, Hud.instance })
            if (o) Object.Destroy(o is Component c ? c.gameObject : o);
        foreach (GameObject go in NearExit.Concat(FarFromExit)) Object.Destroy(go);
    }
}
