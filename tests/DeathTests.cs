/*
 * J10: a death that does not end the room: keys to a partner, berries home, back at the start, the failsafe.
 * J11: a death that restarts the room reloads it once.
 * J12: hazards stopped by a death wait for a restarting body, dust gets its eyes back a second later.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class DeathTests {
    static int Loads() => Logger.Lines.Count(line => line.Contains("players in"));

    /// <summary>Steps until the fallen player 2 is back, at most two seconds.</summary>
    static void UntilBack() {
        for (int i = 0; i < 120 && Host.P(1).Dead; i++)
            Host.Step();
    }

    [Fact]
    public void PartnerDiesKeysFollowBerriesGoHomeAndItComesBackAtTheStart() {
        Level level = Host.WithPads(1);
        Host.Seconds(1);
        Player first = Host.P(0), second = Host.P(1);
        second.Position = new Vector2(150, 160);
        Key key = new Key(new Vector2(150, 140));
        Strawberry berry = new Strawberry(new Vector2(150, 130));
        Strawberry far = new Strawberry(new Vector2(150, 120)) { start = new Vector2(1000, 120) };
        TrackSpinner spinner = new TrackSpinner(new Vector2(150, 155), new Vector2(150, 100));
        level.Add(key);
        level.Add(berry);
        level.Add(far);
        level.Add(spinner);
        second.Leader.GainFollower(key.Follower);
        second.Leader.GainFollower(berry.Follower);
        second.Leader.GainFollower(far.Follower);
        int loads = Loads();
        Host.Step();

        PlayerDeadBody body = Coop.Bodies[1];
        Assert.True(second.Dead);
        Assert.NotNull(body);
        Assert.Same(first.Leader, key.Follower.Leader);
        Assert.Null(berry.Follower.Leader);
        Assert.False(berry.Collidable);
        Assert.True(spinner.Moving);

        Host.Seconds(1);
        Assert.Null(body.Scene);
        Assert.Same(first, Host.P(0));
        Assert.Same(level, first.Scene);
        Assert.Equal(loads, Loads());
        Assert.False(Host.P(1).Dead);
        Assert.Equal(new Vector2(50, 160), Host.P(1).Position);
        Assert.True(berry.Collidable);
        Assert.False(far.Collidable);

        // Nobody active: after 1.5 s the failsafe frees player 1 where it floats.
        Coop.EnterBubble(level, first, Host.Info(0));
        Coop.EnterBubble(level, Host.P(1), Host.Info(1));
        Host.Seconds(1.4f);
        Assert.Equal(CoopMode.Bubble, Host.Info(0).Mode);
        Host.Seconds(0.2f);
        Assert.Equal(CoopMode.Active, Host.Info(0).Mode);

        // A berry still on its way home is collectable again after 5 s.
        Assert.False(far.Collidable);
        Host.Seconds(3);
        Assert.True(far.Collidable);
        Assert.NotEqual(far.start, far.Position);
    }

    [Fact]
    public void BoostRiderDyingReloadsTheRoomOnce() {
        Level level = Host.WithPads(1);
        Host.Seconds(1);
        Player first = Host.P(0);
        int loads = Loads() + 1;
        Host.P(1).Position = new Vector2(150, 160);
        level.Add(new BadelineBoost(new Vector2(150, 155), new Vector2(280, 60)));
        Host.Step(2);
        Assert.True(Host.P(1).Speed.Y < 0f);
        Host.P(1).Die(Vector2.Zero);

        // Player 1 plays on, yet the rider's body reloads the room, once.
        Host.Seconds(0.9f);
        Assert.NotSame(first, Host.P(0));
        Assert.Equal(loads, Loads());
        Assert.False(Coop.ReloadPending);
        Host.Seconds(1);
        Assert.Equal(loads, Loads());
    }

    [Fact]
    public void TheoBreakingReloadsTheRoomOnce() {
        Level level = Host.WithPads(1, 2);
        Host.Seconds(1);
        int loads = Loads() + 1;
        TheoCrystal theo = new TheoCrystal(new Vector2(200, 160));
        level.Add(theo);
        Host.Step();
        // Theo breaking kills a player, and that death reloads the room, once.
        theo.Die();
        Host.Seconds(1);
        Assert.Equal(loads, Loads());
        Assert.False(Coop.ForceRestart);
        Host.Seconds(1);
        Assert.Equal(loads, Loads());
    }

    [Fact]
    public void HazardsWaitOnlyForARestartingBodyAndDustGetsItsEyesBack() {
        Level level = Host.WithPads(1);
        Host.Seconds(1);
        Host.P(1).Position = new Vector2(150, 160);
        Slider slider = new Slider(new Vector2(150, 155), -Vector2.UnitY);
        DustGraphic dust = new DustGraphic();
        Entity bunny = new Entity(new Vector2(250, 150));
        bunny.Add(dust);
        level.Add(slider);
        level.Add(bunny);
        Host.Step(2);
        Assert.True(Host.P(1).Dead);
        Assert.True(slider.moving);

        // With nobody active the eyes wait past the second, until the failsafe frees player 1.
        UntilBack();
        Coop.EnterBubble(level, Host.P(0), Host.Info(0));
        Coop.EnterBubble(level, Host.P(1), Host.Info(1));
        MTexture eyes = dust.eyeTexture;
        Coroutine blink = dust.blink;
        dust.OnHitPlayer();
        Host.Seconds(1.2f);
        Assert.NotSame(eyes, dust.eyeTexture);
        Assert.Null(dust.blink);
        Host.Seconds(0.4f);
        Assert.Same(eyes, dust.eyeTexture);
        Assert.Same(blink, dust.blink);

        // Restarting together, the spinner that killed player 1 waits for its body.
        Host.Settings.OnDeath = DeathModes.RestartTogether;
        Vector2 at = Host.P(0).Position;
        RotateSpinner spinner = new RotateSpinner(at + new Vector2(0, -40), at + new Vector2(0, -5));
        level.Add(spinner);
        Host.Step();
        Assert.True(Host.P(0).Dead);
        Host.Seconds(0.5f);
        Assert.False(spinner.Moving);
    }

    [Fact]
    public void RestartsRoomForGoldenForcedRetryTogetherOrNobodyActive() {
        Level level = Host.WithPads(1);
        Host.Seconds(1);
        PlayerDeadBody body = new PlayerDeadBody(Host.P(1), Vector2.Zero);
        Assert.False(Coop.RestartsRoom(level, body));
        body.HasGolden = true;
        Assert.True(Coop.RestartsRoom(level, body));
        body.HasGolden = false;
        level.RetryPlayerCorpse = body;
        Assert.True(Coop.RestartsRoom(level, body));
        level.RetryPlayerCorpse = null;
        Host.Settings.OnDeath = DeathModes.RestartTogether;
        Assert.True(Coop.RestartsRoom(level, body));
        Host.Settings.OnDeath = DeathModes.RoomStart;
        new TheoCrystal(Vector2.Zero).Die();
        Assert.True(Coop.RestartsRoom(level, body));
        Coop.ForceRestart = false;
        Assert.False(Coop.RestartsRoom(level, body));
        Coop.EnterBubble(level, Host.P(0), Host.Info(0));
        Coop.EnterBubble(level, Host.P(1), Host.Info(1));
        Assert.True(Coop.RestartsRoom(level, body));
    }

    [Fact]
    public void UnsafeOrOffScreenStartSendsTheFallenBackInABubble() {
        // Dead 2.1 s after coming back at the start: back there; dead 1.8 s after: refused.
        Host.WithPads(1);
        Host.Seconds(1);
        for (int i = 0; i < 2; i++) {
            Host.P(1).Die(Vector2.Zero);
            UntilBack();
            Assert.Equal(new Vector2(50, 160), Host.P(1).Position);
            Host.Seconds(i == 0 ? 2.1f : 1.8f);
        }
        Host.P(1).Die(Vector2.Zero);
        UntilBack();
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
        Assert.InRange(Host.P(1).Y - Host.P(0).Y, -18.5f, -17.9f);

        // The start off screen, player 1 far to the right of a wide room.
        Host.Fresh(l => {
            Host.Room(l);
            l.Bounds = new Rectangle(0, 0, 640, 180);
            l.Add(new Solid(new Vector2(320, 160), 320, 20, true));
        });
        MInput.GamePads[1].Attached = true;
        Host.Seconds(1);
        Host.P(0).Position = new Vector2(560, 160);
        Host.P(1).Position = new Vector2(580, 160);
        Host.Seconds(0.5f);
        Host.P(1).Die(Vector2.Zero);
        UntilBack();
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
    }

    [Fact]
    public void ResumeStartsHaltedHazardsStillInAScene() {
        Level level = Host.WithPads(1);
        TrackSpinner gone = new TrackSpinner(new Vector2(200, 100), new Vector2(250, 100)) { Moving = false };
        TrackSpinner kept = new TrackSpinner(new Vector2(200, 50), new Vector2(250, 50)) { Moving = false };
        level.Add(gone);
        level.Add(kept);
        Host.Step();
        // A dead victim the mod does not know halts both.
        Player stray = new Player(Vector2.Zero, PlayerSpriteMode.Madeline) { Dead = true };
        Hazards.Stopped(gone, stray);
        Hazards.Stopped(kept, stray);
        gone.RemoveSelf();
        Host.Step();
        Hazards.Resume();
        Assert.False(gone.Moving);
        Assert.True(kept.Moving);
        kept.Moving = false;
        Hazards.Resume();
        Assert.False(kept.Moving);
    }
}
