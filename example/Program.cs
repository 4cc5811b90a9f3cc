// The start: does the mod loader's part and no more. It creates each plug-in named on the command
// line (a folder name such as 002_BiggerItemStack; none = all) as BepInEx does, runs frames, passes
// each line of standard input to the game's console, prints the log and the console's replies, and
// at the end of input destroys the plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Loader
{
    public static readonly string[] Folders =
    [
        "001_JotunnModStub", "002_BiggerItemStack", "003_PortalPreview", "004_ForgeDeMesCouilles",
        "005_KinderDeath", "006_RestedOnSpawn", "007_ServerPause",
    ];

    static GameObject s_manager;
    static readonly BepInEx.Logging.ManualLogSource s_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

    /// <summary>Loads the folder's assembly and adds its plug-in class to the loader's game object, so that Awake runs.</summary>
    public static BaseUnityPlugin Start(string folder)
    {
        string assemblyName = folder.Substring(folder.IndexOf('_') + 1);
        Type type = Assembly.Load(assemblyName).GetTypes()
            .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        if (!s_manager)
        {
            s_manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(s_manager);
        }
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
        s_log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
        BaseUnityPlugin plugin = (BaseUnityPlugin)s_manager.AddComponent(type);
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        return plugin;
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }
}

static class Program
{
    static int Main(string[] args)
    {
        BepInEx.Logging.Logger.LogWritten += (level, source, text) => System.Console.WriteLine($"[{level,-7}:{source,10}] {text}");
        string[] folders = args.Length > 0 ? args : Loader.Folders;
        foreach (string folder in folders)
            if (!Loader.Folders.Contains(folder)) { System.Console.Error.WriteLine("Unknown plug-in folder: " + folder); return 2; }

        global::Console console = new GameObject("Console").AddComponent<global::Console>();
        console.LineAdded += line => System.Console.WriteLine("> " + line);
        List<BaseUnityPlugin> plugins = folders.Select(Loader.Start).ToList();
        Loader.RunFrames(10);
        for (string line; (line = System.Console.ReadLine()) != null;)
        {
            if (line.Trim().Length == 0) continue;
            System.Console.WriteLine("$ " + line);
            console.TryRunCommand(line);
            Loader.RunFrames(10);
        }
        foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.Destroy(plugin);
        return 0;
    }
}
