/*
 * J8: the bubble button bubbles a player with a partner, not alone; bubbles follow, show two rings, pop up out of solids; off screen 0.9 s bubbles.
 * J9: the camera aims at the players' middle within 80 by 40 of the leader's target; a second move in a frame is put back.
 * J13: holding the bubble button 1 s restarts the room with the lowest active player's body and tells the LevelEndingHooks.
 * J20: the HUD draws the restart bar, the pop prompt and an edge dot, and nothing while paused, zoomed or transitioning.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class BubbleTests {
    /// <summary>A floor at y 340 across 960, a ledge at (480..520, 100) and a block at (470..494, 306..326).</summary>
    static void Room(Level level) {
        level.Bounds = new Rectangle(0, 0, 960, 360);
        level.DefaultSpawnPoint = new Vector2(60, 340);
        level.Add(new Solid(new Vector2(0, 340), 960, 20, true));
        level.Add(new Solid(new Vector2(480, 100), 40, 10, true));
        level.Add(new Solid(new Vector2(470, 306), 24, 20, true));
    }

    /// <summary>Player 1 at (60, 340) and one player per pad formed in beside it, in control.</summary>
    static Level Play(params int[] pads) {
        Level level = Host.Fresh(Room);
        foreach (int pad in pads)
            MInput.GamePads[pad].Attached = true;
        Host.Seconds(1f);
        return level;
    }

    static bool Hud() =>
        Draw.Calls.Exists(c => c.Kind == "Text" || c.What == "dot" || c.What?.StartsWith("controls/") == true);

    [Fact]
    public void BubblesFollowPopAndCatchPlayersLeftOffScreen() {
        Level level = Play(1);
        Player one = Host.P(0), two = Host.P(1);
        Host.Tap(1, Buttons.Back);
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
        // Player 1 is now alone in control, so Tab does nothing.
        MInput.Keyboard.Press(Keys.Tab);
        Host.Step();
        MInput.Keyboard.Release(Keys.Tab);
        Assert.Equal(CoopMode.Active, Host.Info(0).Mode);

        // The bubble floats to 18 behind and 20 above its partner, which puts it in the block.
        one.Position = new Vector2(500, 340);
        Host.Seconds(1f);
        Assert.InRange(two.X, 478f, 486f);
        Assert.InRange(two.Y, 315f, 325f);
        Assert.Equal(2, Draw.Calls.Count(c => c.Kind == "Circle" && c.Position == two.Center));

        // Jump pops it out upward, at the partner since its own spot is solid.
        Host.Tap(1, Buttons.A);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
        Assert.Equal(one.Position, two.Position);
        Assert.Equal(-90f, two.Speed.Y);

        // Left of the camera (x 260) while in control: bubbled once 0.9 s have passed.
        two.Position = new Vector2(100, 340);
        Host.Seconds(0.8f);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
        Host.Seconds(0.2f);
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
    }

    [Fact]
    public void TheCameraAimsAtTheMiddleWithinTheLeadersSlack() {
        Level level = Play(1);
        Player one = Host.P(0), two = Host.P(1);
        // Own targets (340, 10) for the leader on the ledge and (0, 180): the middle (170, 95)
        // is held to 80 by 40 of the leader's.
        one.Position = new Vector2(500, 100);
        Host.Step();
        Assert.Equal(new Vector2(260, 50), level.Camera.Position);
        two.Position = new Vector2(400, 340);
        Host.Step();
        Assert.Equal(new Vector2(290, 50), level.Camera.Position);

        // Both dash right in one frame: player 1 moves the camera first (292), so player 2's move
        // is put back.
        MInput.Keyboard.Press(Keys.X);
        MInput.GamePads[1].Press(Buttons.X);
        Host.Step();
        Assert.Equal(new Vector2(292, 50), level.Camera.Position);
    }

    [Fact]
    public void HoldingTheBubbleButtonRestartsTheRoom() {
        Level level = Play(1);
        int ended = 0;
        Entity ender = new Entity();
        ender.Add(new LevelEndingHook(() => ended++));
        level.Add(ender);
        // Tab bubbles player 1, and held on it counts toward the restart.
        MInput.Keyboard.Press(Keys.Tab);
        Host.Seconds(0.5f);
        Assert.Equal(CoopMode.Bubble, Host.Info(0).Mode);
        Assert.InRange(Coop.RestartHold, 0.45f, 0.55f);
        Assert.Null(level.RetryPlayerCorpse);

        Host.Step(32);
        Assert.True(Host.P(1).Dead);
        Assert.NotNull(level.RetryPlayerCorpse);
        Assert.Same(Coop.Bodies[1], level.RetryPlayerCorpse);
        Assert.Equal(1, ended);
        Assert.Equal(0f, Coop.RestartHold);
    }

    [Fact]
    public void TheHudShowsTheBarThePromptAndTheEdgeDot() {
        Level level = Play(1, 2);
        Player one = Host.P(0), two = Host.P(1), three = Host.P(2);
        // Player 2 leads far right, player 3 stays off screen at x 70, player 1 bubbles and holds.
        two.Position = new Vector2(500, 340);
        MInput.Keyboard.Press(Keys.Tab);
        Host.Seconds(0.15f);
        Assert.DoesNotContain(Draw.Calls, c => c.Kind == "Text" || c.What?.StartsWith("controls/") == true);

        Host.Seconds(0.25f);
        Assert.Single(Draw.Calls, c => c.Kind == "Text");
        Assert.Single(Draw.Calls, c => c.Kind == "Rect" && c.Size.X == 400f * Coop.RestartHold);
        DrawCall prompt = Assert.Single(Draw.Calls, c => c.What?.StartsWith("controls/") == true);
        Vector2 over = (one.Center - level.Camera.Position) * 6f - (prompt.Position + prompt.Size / 2f);
        Assert.Equal(0f, over.X, 0.01f);
        Assert.InRange(over.Y, 122f, 134f);
        DrawCall dot = Assert.Single(Draw.Calls, c => c.What == "dot" && c.Color == Coop.ColourOfSlot(2));
        Assert.Equal(new Vector2(54f, (three.Center.Y - level.Camera.Y) * 6f), dot.Position + dot.Size / 2f);

        level.Paused = true;
        Host.Step();
        Assert.False(Hud());
        level.Paused = false;
        level.Zoom = 2f;
        Host.Step();
        Assert.False(Hud());
        level.Zoom = 1f;
        level.Transitioning = true;
        Host.Step();
        Assert.False(Hud());
    }

    [Fact]
    public void ABubblePopsOnlyAfterItsDelayBesideAPartnerInControl() {
        Level level = Play(1);
        Player one = Host.P(0), two = Host.P(1);
        PlayerInfo info = Host.Info(1);
        Coop.EnterBubble(level, two, info);
        info.ModeTime = 0.34f;
        Assert.False(Coop.CanPop(level, two, info));
        info.ModeTime = 0.35f;
        Assert.True(Coop.CanPop(level, two, info));
        one.StateMachine.State = Player.StDummy;
        Assert.False(Coop.CanPop(level, two, info));
        one.StateMachine.State = Player.StNormal;
        Coop.EnterBubble(level, one, Host.Info(0));
        Assert.False(Coop.CanPop(level, two, info));
    }

    [Fact]
    public void EnterBubbleClampsIntoTheCamera() {
        Level level = Play(1);
        Player two = Host.P(1);
        level.Camera.Position = new Vector2(100, 100);
        foreach (var (from, to) in new[] {
                     (new Vector2(40, 340), new Vector2(112, 272)),
                     (new Vector2(900, 0), new Vector2(408, 120)),
                     (new Vector2(200, 200), new Vector2(200, 200)) }) {
            two.Position = from;
            Coop.EnterBubble(level, two, Host.Info(1));
            Assert.Equal(to, two.Position);
        }
    }

    [Fact]
    public void TheLeaderChangesOnlyForMoreThanSixteenFurther() {
        Level level = Play(1);
        Player one = Host.P(0), two = Host.P(1);
        // The room was entered at (60, 340).
        (Player who, float x, int leader)[] moves = {
            (two, 76, 0), (two, 77, 1), (one, 93, 1), (one, 94, 0), (two, 200, 1) };
        foreach (var (who, x, leader) in moves) {
            who.Position = new Vector2(x, 340);
            Host.Step();
            Assert.Equal(leader, Coop.LeaderSlot);
        }
        // With the leader bubbled there is no bar: the other active player leads though nearer.
        Host.Tap(1, Buttons.Back);
        Host.Step();
        Assert.Equal(0, Coop.LeaderSlot);
    }
}
