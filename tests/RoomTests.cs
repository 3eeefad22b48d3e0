/*
 * J14: leaving the room, player 1 leads the transition, the others ride along as bubbles and drop beside it.
 * J15: a cutscene made by player 2 makes it the star and tucks the others; a lookout puts watchers back.
 * J21: a trigger stays entered while any living player is inside; unloading cleans up every player's triggers.
 */
using Celeste;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

/// <summary>
/// Room changes, cutscenes, lookouts and triggers are driven with one or two extra pads, each test
/// building its level through Host.WithPads.
/// </summary>
public class RoomTests {
    /// <summary>
    /// This builder is stored under level.Rooms["b"] and lays the floor of the room entered from
    /// the right edge.
    /// </summary>
    static void RoomB(Level level) => Host.Floor(level, 320, 320);

    /// <summary>
    /// On the first player's entry it adds one plain cutscene and keeps it in Made so the test can
    /// end it; later entries add nothing.
    /// </summary>
    class Cue : Trigger {
        public CutsceneEntity Made;
        public Cue(Vector2 at) : base(at, 40, 20) { }
        public override void OnEnter(Player player) {
            base.OnEnter(player);
            if (Made == null)
                Scene.Add(Made = new CutsceneEntity());
        }
    }

    /// <summary>
    /// A cutscene whose Player field names a bubbled slot; adding it with that field set makes that
    /// slot the cutscene player.
    /// </summary>
    class Starring : CutsceneEntity {
        public Player Player;
    }

    [Fact]
    public void LeavingTheRoomLeadsTheOthersAlongInBubbles() {
        Level level = Host.WithPads(1);
        level.Rooms["b"] = RoomB;
        Player first = Host.P(0), second = Host.P(1);
        // Starting at x 300 near the right edge, holding right reaches room b well within 60
        // steps; the loop stops as soon as the transition begins.
        first.Position = new Vector2(300, 160);
        MInput.Keyboard.Press(Keys.Right);
        for (int i = 0; i < 60 && !level.Transitioning; i++)
            Host.Step();
        MInput.Keyboard.Release(Keys.Right);
        // The keyboard player in slot 0 leads, while slot 1 is turned into a bubble for the ride.
        Assert.Same(first, Coop.TransitionLeader);
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);

        // The gap must shrink within five steps, which shows the bubble is drawn toward the leader
        // during the transition.
        float gap = Vector2.Distance(first.Position, second.Position);
        Host.Step(5);
        Assert.True(Vector2.Distance(first.Position, second.Position) < gap);

        // After the full transition the leader is cleared and slot 1 has dropped within 30 px of
        // slot 0, on the same height.
        Host.Step(Level.TransitionFrames);
        Assert.Equal("b", level.Session.Level);
        Assert.Null(Coop.TransitionLeader);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
        Assert.InRange(second.X, first.X - 30f, first.X + 30f);
        Assert.Equal(first.Y, second.Y);
    }

    [Fact]
    public void RidersWaitUntilTheLeaderStandsOnSafeGround() {
        Level level = Host.WithPads(1);
        // Room b's floor is unsafe for its first 140.
        level.Rooms["b"] = l => {
            l.Bounds = new Rectangle(320, 0, 320, 180);
            l.Add(new Solid(new Vector2(320, 160), 140, 20, false));
            l.Add(new Solid(new Vector2(460, 160), 180, 20, true));
        };
        Player first = Host.P(0);
        first.Position = new Vector2(300, 160);
        MInput.Keyboard.Press(Keys.Right);
        for (int i = 0; i < 60 && !level.Transitioning; i++)
            Host.Step();
        MInput.Keyboard.Release(Keys.Right);
        Host.Step(Level.TransitionFrames + 2);
        Assert.Equal("b", level.Session.Level);
        // Two frames past the transition slot 1 is still a bubble, because the leader is standing
        // on the unsafe part.
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);

        MInput.Keyboard.Press(Keys.Right);
        // Walking to x 470 passes 460 onto the safe floor, and within ten steps the bubble has
        // dropped.
        for (int i = 0; i < 120 && first.X < 470f; i++)
            Host.Step();
        MInput.Keyboard.Release(Keys.Right);
        Host.Step(10);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
    }

    [Fact]
    public void WhoeverStartsACutsceneOrLookoutHoldsTheStage() {
        Level level = Host.WithPads(1);
        Host.Seconds(1);
        Player first = Host.P(0), second = Host.P(1);
        Cue cue = new Cue(new Vector2(220, 140));
        level.Add(cue);
        first.Position = new Vector2(120, 160);
        // The cue covers x 220 to 260; slot 1 at 230 is inside and slot 0 at 120 is not, so slot 1
        // makes the cutscene and becomes the star.
        second.Position = new Vector2(230, 160);
        Host.Step();
        Assert.True(level.InCutscene);
        Assert.Same(second, Coop.CutscenePlayer);
        Assert.Same(second, Coop.Pinned);
        Assert.Equal(CoopMode.Tucked, Host.Info(0).Mode);
        Assert.False(first.Visible);

        // Once the cutscene ends, within three steps the star is cleared and the tucked player is
        // shown again.
        cue.Made.EndCutscene(level);
        Host.Step(3);
        Assert.Null(Coop.CutscenePlayer);
        Assert.Equal(CoopMode.Active, Host.Info(0).Mode);
        Assert.True(first.Visible);

        // The lookout's watcher comes back where it stood, not beside the viewer.
        first.Position = new Vector2(100, 160);
        Host.Step(30);
        Vector2 stood = first.Position;
        Lookout lookout = new Lookout(second.Position);
        level.Add(lookout);
        Host.Step();
        // The lookout is placed on slot 1 and used by it; staging tucks slot 0, and after
        // StopInteracting slot 0 returns exactly to stood.
        lookout.Interact(second);
        Assert.True(Coop.Staged(level));
        Assert.Equal(CoopMode.Tucked, Host.Info(0).Mode);
        Host.Step(10);
        lookout.StopInteracting();
        Host.Step(2);
        Assert.Equal(CoopMode.Active, Host.Info(0).Mode);
        Assert.Equal(stood, first.Position);
    }

    [Fact]
    public void ATriggerStaysEnteredWhileAnyPlayerIsInside() {
        Level level = Host.WithPads(1);
        Player first = Host.P(0), second = Host.P(1);
        // The zone covers x 100 to 160; with one player left inside at 140, PlayerIsInside stays
        // true until both have gone out.
        Trigger zone = new Trigger(new Vector2(100, 140), 60, 20);
        level.Add(zone);
        first.Position = new Vector2(120, 160);
        second.Position = new Vector2(140, 160);
        Host.Step(2);
        Assert.True(zone.Triggered);

        first.Position = new Vector2(250, 160);
        Host.Step(2);
        Assert.True(zone.PlayerIsInside);
        second.Position = new Vector2(280, 160);
        Host.Step(2);
        Assert.False(zone.PlayerIsInside);

        first.Position = new Vector2(120, 160);
        second.Position = new Vector2(140, 160);
        Host.Step(2);
        // Unloading while both players are inside must empty both triggersInside lists and reset
        // Triggered.
        level.UnloadLevel();
        Assert.Empty(first.triggersInside);
        Assert.Empty(second.triggersInside);
        Assert.False(zone.Triggered);
    }

    [Fact]
    public void ASecondRoomChangeIsRefusedWhileOneIsLed() {
        Level level = Host.WithPads(1);
        level.Rooms["b"] = RoomB;
        // The first BeginTransition succeeds and names slot 0; while it is led, NextLevel starts
        // nothing, and a second call is refused without changing the leader.
        Assert.True(Coop.BeginTransition(level));
        Assert.Same(Host.P(0), Coop.TransitionLeader);
        level.NextLevel(new Vector2(330, 150), Vector2.UnitX);
        Assert.False(level.Transitioning);
        Assert.False(Coop.BeginTransition(level));
        Assert.Same(Host.P(0), Coop.TransitionLeader);
    }

    [Fact]
    public void ABubbledStarTakesTheStageAndOtherBubblesHide() {
        Level level = Host.WithPads(1, 2);
        Host.Seconds(1);
        Player second = Host.P(1), third = Host.P(2);
        // Both extra slots are bubbled, then a cutscene starring slot 1 pulls it out while slots 0
        // and 2 are tucked.
        Coop.EnterBubble(level, second, Host.Info(1));
        Coop.EnterBubble(level, third, Host.Info(2));
        level.Add(new Starring { Player = second });
        Host.Step();
        Assert.Same(second, Coop.CutscenePlayer);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
        Assert.True(second.Collidable && second.Visible);
        Assert.Equal(CoopMode.Tucked, Host.Info(0).Mode);
        Assert.Equal(CoopMode.Tucked, Host.Info(2).Mode);
        Assert.False(third.Visible);
        // The tucked bubble has AutoDrop turned off, so it stays put while slot 1 holds the stage.
        Assert.False(Host.Info(2).AutoDrop);
    }
}
