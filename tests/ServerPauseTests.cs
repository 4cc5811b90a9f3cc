/*
 * Drives the 007_ServerPause plug-in through a fake network session. On a server, a lone peer's
 * solopause.pause command freezes net time, which resumes when a second peer joins, when the
 * pauser unpauses, or when its connection drops. On a client, the pause is forwarded to the
 * server, and pausing is allowed only while one player is present.
 */
using UnityEngine;
using Xunit;

public class ServerPauseTests
{
    static ZNet Session(bool server, int peers)
    {
        Start.Plugin("007_ServerPause");
        // Destroys any ZNet left by an earlier test so each session is built fresh.
        if (ZNet.instance) Object.DestroyImmediate(ZNet.instance.gameObject);
        ZNet net = Start.Spawn<ZNet>(n => n.m_isServer = server);
        for (int i = 0; i < peers; i++) net.m_peers.Add(new ZNetPeer { m_uid = i + 1 });
        return net;
    }

    [Fact]
    public void PauseFreezesServerTimeUntilASecondPlayerJoins()
    {
        ZNet net = Session(server: true, peers: 1);
        ZNetPeer pauser = net.m_peers[0];
        net.RPC_RemoteCommand(pauser.m_rpc, "solopause.pause");
        // With the pause active, a one-second update leaves net time at zero.
        net.UpdateNetTime(1f);
        Assert.Equal(0d, net.m_netTime);

        net.m_peers.Add(new ZNetPeer { m_uid = 2 });
        net.UpdateNetTime(1f);
        Assert.Equal(1d, net.m_netTime);
        // The server's last RPC to the pauser tells it to unpause.
        Assert.Equal(("RPC_RemoteCommand", "solopause.unpause"), (pauser.m_rpc.m_sent[^1].Method, (string)pauser.m_rpc.m_sent[^1].Parameters[0]));
        net.UpdateNetTime(1f);
        Assert.Equal(2d, net.m_netTime);
    }

    [Fact]
    public void PauseEndsWhenThePauserUnpausesOrLeaves()
    {
        ZNet net = Session(server: true, peers: 1);
        ZRpc rpc = net.m_peers[0].m_rpc;
        net.RPC_RemoteCommand(rpc, "solopause.pause");
        net.RPC_RemoteCommand(rpc, "solopause.unpause");
        net.UpdateNetTime(1f);
        Assert.Equal(1d, net.m_netTime);

        net.RPC_RemoteCommand(rpc, "solopause.pause");
        rpc.m_connected = false;
        net.UpdateNetTime(1f);
        net.UpdateNetTime(1f);
        // One second before the pause plus two after the disconnect gives 3.
        Assert.Equal(3d, net.m_netTime);
        Assert.Empty(rpc.m_sent);
    }

    [Fact]
    public void ClientAloneForwardsPauseAndObeysUnpause()
    {
        ZNet net = Session(server: false, peers: 1);
        ZRpc server = net.m_peers[0].m_rpc;
        Assert.True(Game.CanPause());
        // A second player makes pausing unavailable.
        net.m_nrOfPlayers = 2;
        Assert.False(Game.CanPause());
        net.m_nrOfPlayers = 1;

        Game.Pause();
        Assert.Equal("solopause.pause", (string)server.m_sent[^1].Parameters[0]);
        Assert.True(Game.IsPaused());
        net.RPC_RemoteCommand(server, "solopause.unpause");
        Assert.False(Game.IsPaused());
        Assert.Equal("solopause.unpause", (string)server.m_sent[^1].Parameters[0]);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void OnlySolopauseCommandsAreKeptFromTheConsole()
    {
        ZNet net = Session(server: true, peers: 1);
        global::Console console = Start.Spawn<global::Console>();
        int ran = 0;
        new Terminal.ConsoleCommand("testping", "test", _ => ran++);
        new Terminal.ConsoleCommand("solopause.pause", "test", _ => ran += 10);
        net.RPC_RemoteCommand(net.m_peers[0].m_rpc, "testping");
        net.RPC_RemoteCommand(net.m_peers[0].m_rpc, "solopause.pause");
        // A total of 1 means testping ran, while the registered solopause.pause handler, which
        // would add 10, did not.
        Assert.Equal(1, ran);
        net.RPC_RemoteCommand(net.m_peers[0].m_rpc, "solopause.unpause");
        Object.Destroy(console.gameObject);
    }
}
