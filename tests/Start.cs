// Starts each plug-in once per run, as the loader does, in a BepInEx folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Start
{
    static readonly Dictionary<string, BaseUnityPlugin> s_started = new();
    public static readonly List<string> Log = new();
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));

    static Start()
    {
        Environment.SetEnvironmentVariable("BEPINEX_ROOT", Root);
        BepInEx.Logging.Logger.LogWritten += (level, source, text) => { lock (Log) Log.Add($"{level} {source}: {text}"); };
    }

    public static BaseUnityPlugin Plugin(string folder)
    {
        if (!s_started.TryGetValue(folder, out BaseUnityPlugin plugin)) s_started[folder] = plugin = Loader.Start(folder);
        return plugin;
    }

    /// <summary>A game object built inactive, given its fields, then woken as the game wakes a loaded prefab.</summary>
    public static T Spawn<T>(Action<T> setup = null) where T : Component
    {
        GameObject go = new(typeof(T).Name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        return component;
    }
}
