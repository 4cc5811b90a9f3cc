// Stand-in for the game's network session (ZNet, its world records, its peers and their RPC links), the game's
// pause and the console: fields the plug-ins read and write, plain bodies for the patched
// methods. Nothing goes over a network: an RPC call is recorded on the link it was sent through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc
{
    public bool m_connected = true;
    /// <summary>The calls sent through this link, oldest first.</summary>
    public readonly List<(string Method, object[] Parameters)> m_sent = new();

    public bool IsConnected() => m_connected;
    public void Invoke(string method, params object[] parameters) => m_sent.Add((method, parameters));
}

public class ZNetPeer
{
    public ZRpc m_rpc = new();
    public long m_uid;
    public string m_playerName = "";
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();
    /// <summary>The players in the session, as the server counts them.</summary>
    public int m_nrOfPlayers = 1;
    public double m_netTime;
    public string m_worldName = "";
    public long m_worldUID = 1;
    /// <summary>This machine's id in the session; the world records it creates carry it.</summary>
    public long m_sessionID = 1;

    /// <summary>Joins the session: the world's records (ZDOMan) start empty.</summary>
    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(m_sessionID);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public int GetNrOfPlayers() => m_nrOfPlayers;
    public int GetPeerConnections() => m_peers.Count(p => p.m_rpc.IsConnected());
    public ZRpc GetServerRPC() => m_isServer ? null : m_peers.FirstOrDefault()?.m_rpc;
    public double GetTimeSeconds() => m_netTime;
    public long GetWorldUID() => m_worldUID;

    /// <summary>A client asks the server to run a console command.</summary>
    public void RemoteCommand(string command) => GetServerRPC()?.Invoke("RPC_RemoteCommand", command);

    /// <summary>A console command that a peer sent runs on this machine's console.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoteCommand(ZRpc rpc, string command) => Console.instance?.TryRunCommand(command);

    /// <summary>Advances the session's time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt) => m_netTime += dt;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    static bool m_pause;

    public static bool IsPaused() => m_pause;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Pause()
    {
        m_pause = true;
        Time.timeScale = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Unpause()
    {
        m_pause = false;
        Time.timeScale = 1f;
    }

    /// <summary>Only a game that no one else has joined can pause.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanPause() => ZNet.instance == null || ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 0;
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs(string line, Terminal context)
    {
        public string[] Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        public Terminal Context = context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        readonly ConsoleEvent m_action;

        /// <summary>Registers the command with every console.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    /// <summary>The lines the console shows, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new();
    public event Action<string> LineAdded;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        LineAdded?.Invoke(text);
    }

    /// <summary>Runs a typed line: the command named by its first word, or says that there is none.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() => instance = this;
}
