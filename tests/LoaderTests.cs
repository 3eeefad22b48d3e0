/*
 * J1: the host loads the mod through everest.yaml, and unloading detaches every hook.
 */
using System.IO;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class LoaderTests {
    [Fact]
    public void LoadAttachesTheHooksAndUnloadDetachesThem() {
        Level level = Host.Fresh(l => Host.Floor(l, 0, 640));
        MInput.GamePads[1].Attached = true;
        Host.Step(2);
        Assert.Same(LocalCoopModule.Instance, Host.Module);
        Assert.Equal("0/1/-1/-1", CoopInput.Summary());
        Player first = Host.P(0), second = Host.P(1);
        Assert.Same(level, second.Scene);
        // OnInputInitialize built the sets, so slot 1's can be lent to Input.
        Assert.True(CoopInput.Push(1));
        CoopInput.Pop();

        // Loaded: the camera target is the mod's, the middle of both players held within 80 of
        // the leader's own target (0 here), and a bubble's update runs the mod's, which floats
        // toward its place 20 above its partner.
        second.Position = new Vector2(400, 160);
        Assert.Equal(80f, first.CameraTarget.X);
        Coop.EnterBubble(level, second, Host.Info(1));
        second.Position = new Vector2(100, 60);
        Host.Step(60);
        Assert.InRange(second.Y, 136f, 144f);

        Host.Unload();
        try {
            // Unloaded: only the stand-in's own bodies run, so the bubble falls like any player,
            // and the camera target is the player's own.
            Host.Step(60);
            Assert.InRange(second.Y, 159f, 161f);
            Assert.Equal(0f, first.CameraTarget.X);
            // And the input sets are deregistered: there is none left to lend.
            Assert.False(CoopInput.Push(1));
        }
        finally {
            Host.Load();
        }
    }

    [Fact]
    public void AManifestWhoseDllIsMissingIsRefused() {
        Host.Load();
        string root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "everest.yaml"), "- Name: LocalCoop\n  DLL: bin/LocalCoop.dll\n");
        Assert.Throws<FileNotFoundException>(() => ModLoader.Load(root));
    }
}
