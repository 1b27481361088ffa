/*
 * Publishes a won run through Main to a team server URL saved in the user config file, and checks
 * the status text for a reachable and an unreachable server.
 */
using System.Net;
using System.Net.Sockets;
using Godot;
using Godot.StandIn;
using Xunit;

namespace Die.Game.Tests;

public class PublishingTests
{
    /// <summary>
    /// Port 0 makes the OS pick a free loopback port, which is then released for the caller to
    /// reuse.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string Publish(string url)
    {
        var config = new ConfigFile();
        config.SetValue("team", "url", url);
        config.Save("user://team_server.cfg");
        var main = new Main();
        Host.Start(main);
        Host.Step();
        main.PublishTeam(TemporaryUserDir.WonRun());
        // Steps the host up to 600 times, 10 ms apart, about six seconds, until an upload status
        // appears; null is returned if none does.
        for (int frame = 0; frame < 600 && main.TeamUploadStatus == null; frame++) { Thread.Sleep(10); Host.Step(); }
        return main.TeamUploadStatus;
    }

    [Fact]
    public void PublishingAVictoryReachesTheTeamServer()
    {
        using var user = new TemporaryUserDir();
        using var server = new Die.TeamServer.TeamServer(FreePort());
        Assert.Equal("Victory complete. The team is published.", Publish(server.Url));
        Assert.Single(server.Teams);
    }

    [Fact]
    public void AServerThatIsDownShowsTheUnpublishedVictory()
    {
        using var user = new TemporaryUserDir();
        // A freshly freed port has nothing listening, so the upload fails.
        Assert.Equal("Victory complete. The team could not be published.", Publish($"http://localhost:{FreePort()}/teams"));
    }
}
