/*
 * J3: pads claim the lowest free slot below MaxPlayers (never P1's pad unless P1 is on keys), a missing pad keeps its slot 2 s.
 * J4: players are seated beside P1 on a respawn load, tucked on another, join tucked and form in mid-level, leave with their pad.
 * J5: each player's update reads its own pad; shared bindings, per-set grab toggle, pause guard, a body reads its owner's pad.
 */
using Celeste;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class InputTests {
    Solid floor;

    /// <summary>P1 at x 60 on an unsafe floor ending at x 76, with a wall over it up to x 50.</summary>
    void Ledge(Level level) {
        level.Bounds = new Rectangle(0, 0, 320, 180);
        level.DefaultSpawnPoint = new Vector2(60, 160);
        level.Add(floor = new Solid(new Vector2(0, 160), 76, 20, false));
        level.Add(new Solid(Vector2.Zero, 50, 160, true));
    }

    /// <summary>P1 at x 60 in an alcove: walls end at x 46 and start at x 64.</summary>
    static void Alcove(Level level) {
        Host.Room(level);
        level.Add(new Solid(Vector2.Zero, 46, 160, true));
        level.Add(new Solid(new Vector2(64, 0), 256, 160, true));
    }

    /// <summary>Past its first 0.2 s, A on another pad leaves the body alone and A on its own pad ends it.</summary>
    static void OnlyItsOwnPadEnds(Level level, PlayerDeadBody body, int otherPad, int ownPad) {
        Host.Seconds(0.3f);
        Host.Tap(otherPad, Buttons.A);
        Assert.Same(level, body.Scene);
        Host.Tap(ownPad, Buttons.A);
        Assert.Null(body.Scene);
    }

    [Fact]
    public void PadsClaimTheLowestFreeSlotButNotP1sPad() {
        Host.Fresh();
        MInput.GamePads[0].Attached = true;
        MInput.GamePads[2].Attached = true;
        Host.Step();
        MInput.GamePads[1].Attached = true;
        Host.Step();
        Assert.Equal("0/2/1/-1", CoopInput.Summary());
        Assert.Equal(1, CoopInput.PadOf(2));

        // With P1 on the keys, pad 0 is free to take the last slot.
        Host.Settings.Player1OnKeyboard = true;
        Host.Step();
        Assert.Equal("-1/2/1/0", CoopInput.Summary());
    }

    [Fact]
    public void PlayersAreSeatedJoinTuckedAndLeave() {
        Level level = Host.Fresh(Ledge);
        // Joining on unsafe ground: tucked on P1; once safe, formed in at +10 (-10 is in the wall).
        MInput.GamePads[1].Attached = true;
        Host.Step();
        Assert.Equal(CoopMode.Tucked, Host.Info(1).Mode);
        Assert.Equal(Host.P(0).Position, Host.P(1).Position);
        floor.Safe = true;
        Host.Step(2);
        Assert.Equal(new Vector2(70, 160), Host.P(1).Position);
        Assert.Equal(Player.StIntroRespawn, Host.P(1).StateMachine.State);
        // Slot 2 finds no other floor clear of the wall, so it shares slot 1's spot.
        MInput.GamePads[2].Attached = true;
        Host.Step();
        Assert.Equal(new Vector2(70, 160), Host.P(2).Position);

        // A respawn load seats them beside the new P1 at once.
        level.LoadLevel(Player.IntroTypes.Respawn, false);
        Assert.Equal(new Vector2(70, 160), Host.P(1).Position);
        Assert.Equal(CoopMode.Active, Host.Info(2).Mode);
        Assert.Equal(Player.StIntroRespawn, Host.P(2).StateMachine.State);

        // Another intro stacks them tucked on P1; on unsafe ground they bubble after 1.2 s, and
        // drop beside P1 once it stands on safe ground.
        level.LoadLevel(Player.IntroTypes.WakeUp, false);
        Assert.Equal(CoopMode.Tucked, Host.Info(1).Mode);
        Assert.Equal(Host.P(0).Position, Host.P(1).Position);
        Host.Seconds(1.1f);
        Assert.Equal(CoopMode.Tucked, Host.Info(1).Mode);
        Host.Seconds(0.2f);
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
        floor.Safe = true;
        Host.Step(2);
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
        Assert.Equal(new Vector2(70, 160), Host.P(1).Position);

        // Pad 2 gone for good takes its player out.
        Player third = Host.P(2);
        MInput.GamePads[2].Attached = false;
        Host.Seconds(2.1f);
        Assert.Null(Host.P(2));
        Assert.Null(third.Scene);
    }

    [Fact]
    public void EachPlayerPlaysOnTheirOwnPad() {
        Level level = Host.Fresh(Alcove);
        MInput.GamePads[1].Attached = true;
        MInput.GamePads[2].Attached = true;
        Host.Seconds(1f);
        // Pad 1's jump is player 2's, not player 1's.
        Host.Tap(1, Buttons.A);
        Assert.True(Host.P(1).Speed.Y < 0f);
        Assert.Equal(0f, Host.P(0).Speed.Y);
        Host.Seconds(1f);

        // On P1's pad index, a shared binding answers for pad 2; the game's Jump does not.
        MInput.GamePads[2].Press(Buttons.A);
        Host.Step();
        Assert.True(Celeste.Settings.Instance.Confirm.Check(Input.gamepad, 0f));
        Assert.False(Celeste.Settings.Instance.Jump.Check(Input.gamepad, 0f));
        MInput.GamePads[2].Release(Buttons.A);
        Host.Seconds(1f);

        // A jump pressed in the pause menu does not carry into play.
        level.Paused = true;
        MInput.GamePads[1].Press(Buttons.A);
        Host.Step();
        level.Paused = false;
        Host.Step();
        MInput.GamePads[1].Release(Buttons.A);
        Assert.Equal(0f, Host.P(1).Speed.Y);

        // Toggle grab: pad 1 turns on player 2's toggle only, so player 2 climbs the wall on its
        // left while player 1, facing the right one, does not.
        Celeste.Settings.Instance.GrabMode = GrabModes.Toggle;
        Host.Tap(1, Buttons.DPadLeft);
        Host.Tap(1, Buttons.RightShoulder);
        Host.Step(2);
        Assert.Equal(Player.StClimb, Host.P(1).StateMachine.State);
        Assert.Equal(Player.StNormal, Host.P(0).StateMachine.State);

        // Player 2's body reads Confirm on pad 1 only.
        OnlyItsOwnPadEnds(level, Host.P(1).Die(Vector2.Zero), 2, 1);
    }

    [Fact]
    public void ABodyAnswersItsOwnersPadWhilePlayer2IsTheGamesPlayer() {
        Level level = Host.WithPads(0, 1, 2);
        Host.Seconds(1);
        // Player 1 bubbles, so player 2 is the game's player; player 3's body answers pad 2 only.
        Host.Tap(0, Buttons.Back);
        OnlyItsOwnPadEnds(level, Host.P(2).Die(Vector2.Zero), 1, 2);
    }

    [Fact]
    public void AMissingPadKeepsItsSlotFor2Seconds() {
        Host.WithPads(1, 2);
        // Back within the grace, pad 1 keeps slot 1 and the grace starts over.
        MInput.GamePads[1].Attached = false;
        Host.Seconds(1.5f);
        MInput.GamePads[1].Attached = true;
        Host.Step();
        MInput.GamePads[1].Attached = false;
        Host.Seconds(1.5f);
        Assert.Equal("0/1/2/-1", CoopInput.Summary());
        // Past 2 s the slot is free for the next pad.
        Host.Seconds(0.6f);
        Assert.Equal("0/-1/2/-1", CoopInput.Summary());
        MInput.GamePads[3].Attached = true;
        Host.Step();
        Assert.Equal("0/3/2/-1", CoopInput.Summary());
    }

    [Fact]
    public void PushRefusesASecondPushUntilPop() {
        Host.WithPads(1, 2);
        VirtualButton own = Input.Jump;
        Assert.True(CoopInput.Push(1));
        try {
            Assert.False(CoopInput.Push(2));
            Assert.Equal(1, Input.gamepad);
        }
        finally {
            CoopInput.Pop();
        }
        Assert.Same(own, Input.Jump);
        Assert.Equal(0, Input.gamepad);
        Assert.True(CoopInput.Push(2));
        Assert.Equal(2, Input.gamepad);
        CoopInput.Pop();
    }
}
