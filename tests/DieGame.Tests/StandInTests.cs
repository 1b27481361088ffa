/*
 * Runs a four-die tray throw through the host's frame loop and checks that it settles on the face
 * each die was synchronized with. The second test checks that the achievement transport falls back
 * to a local, not-ready status when Steam is absent.
 */
using Die.Game;
using Godot;
using Godot.StandIn;
using Xunit;

// The stand-in engine has one main loop, so these run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Die.Game.Tests;

public class StandInTests
{
    [Fact]
    public void DiceTrayThrowSettlesOnTheSynchronizedFaces()
    {
        var viewport = new SubViewport();
        var tray = new DiceTray3D();
        viewport.AddChild(tray);
        Host.Start(viewport);
        tray.Initialize();
        tray.SetActive(true);
        // Four fractional positions, one per die, spread evenly across the tray at the same
        // height.
        tray.Resize(new Vector2I(960, 320), new Vector2[] { new(.2f, .6f), new(.4f, .6f), new(.6f, .6f), new(.8f, .6f) }, .12f);
        // Die i is given face i + 2, so the dice must settle on faces 2, 3, 4 and 5.
        var dice = Enumerable.Range(0, 4).Select(index => new TrayDie("d" + index, Colors.White, Array.Empty<TrayFace>(), index + 2, true, false, false, false)).ToArray();
        tray.Synchronize(dice);
        tray.Roll(dice.Select(die => die.Id));
        Assert.True(tray.IsRolling);

        int frames = 0;
        while (tray.IsRolling && frames++ < 240) Host.Step();

        Assert.False(tray.IsRolling);
        Assert.True(tray.CollisionCount > 0);
        for (int index = 0; index < dice.Length; index++)
        {
            Assert.Equal(index + 2, tray.GetDieState(index).FaceIndex);
            Assert.Equal(index + 2, tray.UpFace(index));
            Assert.Equal(1, tray.GetFaceBlend(index));
        }
        Assert.Empty(Host.Errors);
    }

    [Fact]
    public void SteamAchievementsStayLocalWithoutSteam()
    {
        var transport = SteamAchievementTransport.TryCreate();
        // Off x64 processes TryCreate returns null and the test ends there; on x64 it must return
        // a transport in local mode that reports nothing and stores nothing.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64) { Assert.Null(transport); return; }
        Assert.Equal("local", transport.Status);
        Assert.False(transport.Ready);
        Assert.Null(transport.Owner);
        Assert.False(transport.GetAchievement("ACH_FIRST_VICTORY", out bool unlocked));
        Assert.False(unlocked);
        Assert.False(transport.StoreStats());
    }
}
