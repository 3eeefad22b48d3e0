/*
 * J16: each non-player entity updates with its nearest active player first and that slot's input pushed.
 * J17: Badeline chasers split between the players, Oshiro follows the leader, a chaser that lost its player starts over.
 * J18: pickups get a copy per extra player, each player touches only their own, lights, dots, undone on shutdown.
 * J19: players bump: a new arrival passes through, a mover is stopped, heads boop, dashes knock, bubbles pop.
 * J23: the queries answer rightly on a running level, and a throwing hook step is logged (first twenty) while play goes on.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class ObjectTests {
    class Probe : Entity {
        public Player Saw;
        public int Pad = -9;
        public bool Jump;

        public Probe(Vector2 at, Collider collider) : base(at) {
            Collider = collider;
        }

        public override void Update() {
            base.Update();
            Saw = Scene.Tracker.GetEntity<Player>();
            Pad = Input.gamepad;
            Jump = Input.Jump.Check;
        }
    }

    class Broken : Collider {
        public override float Width => throw new System.InvalidOperationException("broken");
        public override float Height => 8f;
    }

    class OwnRefill : Refill {
        public OwnRefill(Vector2 at) : base(at, false, false) {
        }
    }

    static void Pickups(Level level) {
        Host.Room(level);
        level.Add(new Refill(new Vector2(160, 100), false, false));
        level.Add(new Booster(new Vector2(220, 100), false));
        level.Add(new FlyFeather(new Vector2(280, 100), false, false));
    }

    static Level Join(System.Action<Level> room) {
        Level level = Host.Fresh(room);
        MInput.GamePads[1].Attached = true;
        Host.Step(2);
        return level;
    }

    static T[] All<T>(Level level) where T : Entity => level.Entities.OfType<T>().OrderBy(Copies.OwnerOf).ToArray();

    [Fact]
    public void AnEntityUpdatesWithItsNearestPlayerFirst() {
        Level level = Host.WithPads(1);
        // The probe is nearer player 2, who holds jump on pad 1.
        Host.P(1).Position = new Vector2(260, 160);
        Probe probe = new Probe(new Vector2(250, 150), new Hitbox(8f, 8f));
        level.Add(probe);
        MInput.GamePads[1].Press(Buttons.A);
        Host.Step();
        Assert.Same(Host.P(1), probe.Saw);
        Assert.Equal(1, probe.Pad);
        Assert.True(probe.Jump);
        Assert.Same(Host.P(0), level.Tracker.GetEntity<Player>());
        Assert.Equal(0, Input.gamepad);
        Assert.False(Input.Jump.Check);
    }

    [Fact]
    public void ChasersSplitBetweenPlayersAndStartOverWhenTheirPlayerDies() {
        Level level = Host.WithPads(1);
        SaveData.Instance.Assists.Invincible = true;
        Player a = Host.P(0), b = Host.P(1);
        b.Position = new Vector2(260, 160);
        BadelineOldsite first = new BadelineOldsite(new Vector2(160, 100), 0), second = new BadelineOldsite(new Vector2(160, 100), 1);
        AngryOshiro oshiro = new AngryOshiro(new Vector2(70, 100));
        level.Add(first);
        level.Add(second);
        level.Add(oshiro);
        Host.Seconds(1.1f);
        Assert.Same(a, first.player);
        Assert.Same(b, second.player);
        Assert.True(oshiro.X > 100f);
        Host.Seconds(1.2f);
        Assert.Equal(b.Position, second.Position);

        // Player 2 dies: its chaser goes back to where it began, then chases again.
        b.Die(Vector2.UnitX, true);
        Host.Seconds(0.85f);
        Assert.Equal(new Vector2(160, 100), second.Position);
        Assert.Null(second.player);
        Assert.False(second.Visible);
        Host.Seconds(1.1f);
        Assert.Same(Host.P(1), second.player);
        Assert.True(second.following && second.Visible);
    }

    [Fact]
    public void EachPlayerTakesOnlyTheirOwnPickup() {
        Level level = Join(Pickups);
        Assert.Equal(new[] { 0, 1 }, All<Refill>(level).Select(Copies.OwnerOf));
        Assert.Equal(new[] { 0, 1 }, All<Booster>(level).Select(Copies.OwnerOf));
        Assert.Equal(new[] { 0, 1 }, All<FlyFeather>(level).Select(Copies.OwnerOf));
        Refill[] refills = All<Refill>(level);
        Assert.True(refills[0].light.Visible);
        Assert.False(refills[1].light.Visible);

        // Player 2 at both refills takes only its own; the group, partly used, shows player 1's dot.
        Player a = Host.P(0), b = Host.P(1);
        b.Position = new Vector2(160, 110);
        b.Dashes = 0;
        Host.Step();
        Assert.Equal(1, b.Dashes);
        Assert.True(refills[0].Collidable);
        Assert.False(refills[1].Collidable);
        Assert.Contains(new DrawCall("Rect", null, refills[0].Position + new Vector2(-4, 11), new Vector2(2, 2), Coop.ColourOfSlot(0)), Draw.Calls);

        a.Position = new Vector2(160, 110);
        a.Dashes = 0;
        Host.Step();
        Assert.False(refills[0].Collidable || refills[0].light.Visible);
        // Co-op stops: the copies go and the original is lit again.
        Host.Settings.Enabled = false;
        Host.Step(2);
        Assert.Equal(new[] { refills[0] }, All<Refill>(level));
        Assert.Single(All<Booster>(level));
        Assert.Single(All<FlyFeather>(level));
        Assert.Equal(-1, Copies.OwnerOf(refills[0]));
        Assert.True(refills[0].light.Visible);
    }

    [Fact]
    public void APlayerWhosePadLeavesTouchesNobodysPickup() {
        Level level = Host.Fresh(Pickups);
        MInput.GamePads[1].Attached = MInput.GamePads[2].Attached = true;
        Host.Step(2);
        // Player 2 floats in its own feather, on the others' copies, until its pad's grace runs out.
        Player second = Host.P(1);
        MInput.GamePads[1].Attached = false;
        for (int i = 0; i < 180 && second.Scene != null; i++) {
            second.Position = new Vector2(280, 110);
            Host.Step();
        }
        Assert.Null(Host.P(1));
        FlyFeather[] feathers = All<FlyFeather>(level);
        Assert.True(feathers[0].Collidable && feathers[2].Collidable);
    }

    [Fact]
    public void PlayersBumpEachOther() {
        Level level = Host.WithPads(1);
        Host.Settings.PlayerInteraction = true;
        Player a = Host.P(0), b = Host.P(1);
        b.StateMachine.State = Player.StNormal;
        // In its first second player 2 walks through player 1.
        MInput.GamePads[1].LeftStick = new Vector2(1, 0);
        Host.Step(20);
        Assert.True(b.Left > a.Right);
        MInput.GamePads[1].LeftStick = Vector2.Zero;
        Host.Seconds(1f);
        MInput.GamePads[1].LeftStick = new Vector2(-1, 0);
        // After it, walking into a standing partner stops only the mover.
        Host.Seconds(0.5f);
        Assert.Equal(60f, a.X);
        Assert.Equal(a.Right, b.Left);

        MInput.GamePads[1].LeftStick = Vector2.Zero;
        Host.Step(10);
        // A dash into the partner knocks both apart.
        MInput.GamePads[1].LeftStick = new Vector2(-1, 0);
        Host.Tap(1, Buttons.X);
        Host.Step(3);
        Assert.True(a.X < 60f && a.Speed.X < 0f && b.Speed.X > 0f);
        Assert.Contains("event:/game/general/thing_booped", Audio.Played);

        MInput.GamePads[1].LeftStick = Vector2.Zero;
        Host.Seconds(1f);
        // Falling onto a head bounces.
        b.Position = new Vector2(a.X, a.Top - 1);
        b.Speed = new Vector2(0, 60);
        Host.Step(3);
        Assert.True(b.Speed.Y < 0f && b.Bottom <= a.Top);

        Host.Seconds(1f);
        // A partner moving through a bubble that can pop pops it.
        Coop.EnterBubble(level, b, Host.Info(1));
        Host.Seconds(0.5f);
        Assert.Equal(CoopMode.Bubble, Host.Info(1).Mode);
        a.Position = b.Position;
        Host.Step();
        Assert.Equal(CoopMode.Active, Host.Info(1).Mode);
    }

    [Fact]
    public void SideBySideSplitsTheOverlap() {
        Level level = Host.WithPads(1);
        level.Add(new Solid(new Vector2(80, 140), 16, 20, true));
        Host.Settings.PlayerInteraction = true;
        Host.Seconds(1.1f);
        Player a = Host.P(0), b = Host.P(1);
        // Neither pushing: the odd pixel goes to player 1.
        a.Position = new Vector2(150, 160);
        b.Position = new Vector2(153, 160);
        Contact.Update(level);
        Assert.Equal((147f, 155f), (a.X, b.X));
        // Both pushing: split and both stop.
        b.Position = new Vector2(151, 160);
        a.Speed.X = 50f;
        b.Speed.X = -50f;
        Contact.Update(level);
        Assert.Equal((145f, 153f, 0f, 0f), (a.X, b.X, a.Speed.X, b.Speed.X));
        // Player 1 against a wall: player 2 takes the whole overlap.
        a.Position = new Vector2(100, 160);
        b.Position = new Vector2(103, 160);
        Contact.Update(level);
        Assert.Equal((100f, 108f), (a.X, b.X));
    }

    [Fact]
    public void StackedPushesDownOrBoopsOncePerCooldown() {
        Level level = Host.WithPads(1);
        Host.Settings.PlayerInteraction = true;
        Host.Seconds(1.1f);
        Player a = Host.P(0), b = Host.P(1);
        // A grounded upper body pushes the lower one down, rounded up, and ends its rise.
        b.Position = new Vector2(150, 110);
        b.onGround = true;
        a.Position = new Vector2(150, 114.3f);
        a.Speed.Y = -50f;
        Contact.Update(level);
        Assert.Equal(121.3f, a.Y, 3);
        Assert.Equal(0f, a.Speed.Y);
        // Falling on a head boops, then not again for 0.12 s.
        b.onGround = false;
        b.Position = new Vector2(150, a.Top + 3);
        b.Speed.Y = 100f;
        Contact.Update(level);
        Assert.Equal((Player.BounceSpeed, a.Top), (b.Speed.Y, b.Bottom));
        b.Position = new Vector2(150, a.Top + 3);
        b.Speed.Y = 100f;
        for (int i = 0; i < 7; i++)
            Contact.Update(level);
        Assert.Equal(100f, b.Speed.Y);
        Contact.Update(level);
        Assert.Equal(Player.BounceSpeed, b.Speed.Y);
    }

    [Fact]
    public void SyncAddsAndTakesCopies() {
        Level level = Host.WithPads(1, 2);
        level.Add(new Refill(new Vector2(160, 100), false, false));
        level.Add(new Booster(new Vector2(220, 100), false));
        level.Add(new OwnRefill(new Vector2(100, 100)));
        Host.Step();
        Copies.Sync(level);
        Host.Step();
        // A reset with the copies still in the level regroups them on the next Sync.
        Copies.Reset();
        Host.Step();
        Assert.Equal(new[] { -1, 0, 1, 2 }, All<Refill>(level).Select(Copies.OwnerOf));
        Booster copy = All<Booster>(level)[1];
        Assert.Equal(1, Copies.OwnerOf(copy));

        MInput.GamePads[1].Attached = false;
        Host.Seconds(2.2f);
        Assert.Equal(new[] { -1, 0, 2 }, All<Refill>(level).Select(Copies.OwnerOf));
        Assert.Null(copy.Scene);
        Assert.Null(copy.outline.Scene);
    }

    [Fact]
    public void QueriesAnswerOnARunningLevel() {
        Level level = Join(Pickups);
        Player a = Host.P(0), b = Host.P(1);
        Assert.Equal((false, true, false), (CoopInput.Ready(0), CoopInput.Ready(1), CoopInput.Ready(2)));
        Assert.True(Coop.AnyActive(level));
        Assert.Equal((b, a), (Coop.Partner(a, level), Coop.Partner(b, level)));
        Assert.Equal(new[] { 0, 1 }, All<Refill>(level).Select(Copies.OwnerOf));
        Assert.Equal(-1, Copies.OwnerOf(a));
        Assert.False(Coop.SlotDown(1, level));

        b.Die(Vector2.UnitX);
        Host.Step();
        Assert.True(Coop.SlotDown(1, level));
        Assert.Null(Coop.Partner(a, level));
        Coop.EnterBubble(level, a, Host.Info(0));
        Assert.False(Coop.AnyActive(level));
    }

    [Fact]
    public void AThrowingContextStepIsLoggedTwentyTimesAndPlayGoesOn() {
        Level level = Host.WithPads(1);
        level.Add(new Probe(new Vector2(100, 100), new Broken()));
        MInput.Keyboard.Press(Keys.Right);
        Host.Step(30);
        // The count of reports is kept for the whole process: twenty at most, fewer if earlier
        // failures used some.
        Assert.InRange(Logger.Lines.Count(line => line.Contains("Problem in entity context")), 1, 20);
        Assert.True(Host.P(0).X > 80f);
    }
}
