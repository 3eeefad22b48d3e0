/*
 * Stand-in for the game objects the mod names: pickups (Refill, FlyFeather, Booster), hazards
 * (spinners, Slider, DustGraphic), TheoCrystal and BadelineBoost, plus the VertexLight and
 * BloomPoint components. The chasers and followers are in Followers.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

/// <summary>A light around an entity; only whether it is Visible matters here.</summary>
public class VertexLight : Component {
    public VertexLight() : base(false, true) {
    }
}

/// <summary>A glow around an entity; only whether it is Visible matters here.</summary>
public class BloomPoint : Component {
    public BloomPoint() : base(false, true) {
    }
}

/// <summary>Shared bits of the objects below.</summary>
static class Objects {
    /// <summary>The frames path00, path01, ... of GFX.Game, or the one placeholder path00.</summary>
    public static MTexture[] Frames(string path) {
        List<MTexture> frames = GFX.Game.GetAtlasSubtextures(path);
        return frames.Count > 0 ? frames.ToArray() : new[] { GFX.Game[path + "00"] };
    }

    /// <summary>A centred sprite with the given looping (goTo = own id) or one-shot animations.</summary>
    public static Sprite MakeSprite(string folder, params (string Id, float Delay, string GoTo)[] animations) {
        Sprite sprite = new Sprite();
        foreach (var (id, delay, goTo) in animations)
            sprite.Add(id, delay, goTo, Frames(folder + id));
        sprite.Play(animations[0].Id);
        sprite.Origin = new Vector2(sprite.Texture.Width / 2f, sprite.Texture.Height / 2f);
        return sprite;
    }

    /// <summary>Counts a used pickup's respawn down; at zero it is touchable and lit again.</summary>
    public static float Respawn(Entity pickup, float timer, VertexLight light, BloomPoint bloom) {
        if (timer <= 0f || (timer -= Engine.DeltaTime) > 0f)
            return Math.Max(timer, 0f);
        pickup.Collidable = true;
        light.Visible = bloom.Visible = true;
        return 0f;
    }

    /// <summary>A pickup used up: untouchable and unlit, then gone for good or waiting its respawn time.</summary>
    public static float UseUp(Entity pickup, bool once, float respawnTime, VertexLight light, BloomPoint bloom) {
        pickup.Collidable = false;
        light.Visible = bloom.Visible = false;
        if (!once)
            return respawnTime;
        pickup.RemoveSelf();
        return 0f;
    }

    /// <summary>A pickup drawn bobbing on its sine, or its outline while used.</summary>
    public static void DrawPickup(Entity pickup, string folder, SineWave sine) {
        if (pickup.Collidable)
            GFX.Game[folder + "idle00"].DrawCentered(pickup.Position + new Vector2(0f, sine.Value * 2f));
        else
            GFX.Game[folder + "outline"].DrawCentered(pickup.Position);
    }

    /// <summary>The way from a hazard to the player, for Die.</summary>
    public static Vector2 Away(Entity from, Player player) {
        Vector2 direction = player.Center - from.Center;
        return direction == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(direction);
    }

    public static float Approach(float value, float target, float step) =>
        value < target ? Math.Min(value + step, target) : Math.Max(value - step, target);

    public static Vector2 Approach(Vector2 value, Vector2 target, float step) {
        Vector2 left = target - value;
        return left.Length() <= step ? target : value + Vector2.Normalize(left) * step;
    }
}

/// <summary>Gives back a dash (two with twoDashes) on touch, then respawns after 2.5 s or goes for good.</summary>
public class Refill : Entity {
    public const float RespawnTime = 2.5f;
    public bool twoDashes;
    public bool oneUse;
    public SineWave sine;
    public VertexLight light;
    public BloomPoint bloom;
    public float respawnTimer;
    readonly string folder;

    public Refill(Vector2 position, bool twoDashes, bool oneUse) : base(position) {
        this.twoDashes = twoDashes;
        this.oneUse = oneUse;
        folder = twoDashes ? "objects/refillTwo/" : "objects/refill/";
        Collider = new Hitbox(16f, 16f, -8f, -8f);
        Depth = -100;
        Add(new PlayerCollider(OnPlayer));
        Add(sine = new SineWave(0.6f));
        Add(light = new VertexLight());
        Add(bloom = new BloomPoint());
    }

    public override void Update() {
        base.Update();
        respawnTimer = Objects.Respawn(this, respawnTimer, light, bloom);
    }

    public void OnPlayer(Player player) => On.Celeste.Refill.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        bool used;
        if (twoDashes) {
            used = player.Dashes < 2;
            if (used)
                player.Dashes = 2;
        } else {
            used = player.RefillDash();
        }
        if (!used)
            return;
        player.RefillStamina();
        respawnTimer = Objects.UseUp(this, oneUse, RespawnTime, light, bloom);
    }

    /// <summary>Draws the crystal bobbing on its sine, or its outline while used.</summary>
    public override void Render() => On.Celeste.Refill.CallRender(this, s => s.orig_Render());

    void orig_Render() {
        base.Render();
        Objects.DrawPickup(this, folder, sine);
    }
}

/// <summary>Sends a touching player into star fly; used up, then respawns after 3 s or goes for good with singleUse.</summary>
public class FlyFeather : Entity {
    public const float RespawnTime = 3f;
    public bool shielded;
    public bool singleUse;
    public SineWave sine;
    public VertexLight light;
    public BloomPoint bloom;
    public float respawnTimer;

    public FlyFeather(Vector2 position, bool shielded, bool singleUse) : base(position) {
        this.shielded = shielded;
        this.singleUse = singleUse;
        Collider = new Hitbox(20f, 20f, -10f, -10f);
        Add(new PlayerCollider(OnPlayer));
        Add(sine = new SineWave(0.6f));
        Add(light = new VertexLight());
        Add(bloom = new BloomPoint());
    }

    public override void Update() {
        base.Update();
        respawnTimer = Objects.Respawn(this, respawnTimer, light, bloom);
    }

    public void OnPlayer(Player player) => On.Celeste.FlyFeather.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    /// <summary>Starts the player's star fly and is used up.</summary>
    void orig_OnPlayer(Player player) {
        player.StateMachine.State = Player.StStarFly;
        respawnTimer = Objects.UseUp(this, singleUse, RespawnTime, light, bloom);
    }

    public override void Render() => On.Celeste.FlyFeather.CallRender(this, s => s.orig_Render());

    void orig_Render() {
        base.Render();
        Objects.DrawPickup(this, "objects/flyFeather/", sine);
    }
}

/// <summary>
/// Takes a touching player in ("inside"), holds it a moment, then sends it off along the aim
/// ("pop") and is charged again ("loop") after respawnTimer runs out.
/// </summary>
public class Booster : Entity {
    public const float HoldTime = 0.25f, RespawnTime = 1f, LaunchSpeed = 240f;
    public bool red;
    public bool Ch9HubBooster;
    public Entity outline;
    public VertexLight light;
    public BloomPoint bloom;
    public Sprite sprite;
    public float respawnTimer;
    public bool BoostingPlayer { get; private set; }
    Player rider;
    float holdTimer;

    public Booster(Vector2 position, bool red) : base(position) {
        this.red = red;
        string folder = red ? "objects/booster/boosterRed_" : "objects/booster/booster_";
        Collider = new Hitbox(16f, 16f, -8f, -8f);
        Depth = -8500;
        Add(new PlayerCollider(OnPlayer));
        Add(sprite = Objects.MakeSprite(folder, ("loop", 0.1f, "loop"), ("idle", 0.1f, "idle"), ("inside", 0.1f, "inside"), ("pop", 0.08f, null)));
        Add(light = new VertexLight());
        Add(bloom = new BloomPoint());
        outline = new Entity(position) { Depth = 8999 };
        Image image = new Image(GFX.Game["objects/booster/outline"]);
        image.Origin = new Vector2(image.Texture.Width / 2f, image.Texture.Height / 2f);
        outline.Add(image);
    }

    /// <summary>The outline goes into the scene beside the booster.</summary>
    public override void Added(Scene scene) {
        base.Added(scene);
        scene.Add(outline);
    }

    public override void Update() {
        base.Update();
        if (BoostingPlayer) {
            if (rider == null || rider.Dead || rider.Scene != Scene) {
                BoostingPlayer = false;
                rider = null;
                respawnTimer = RespawnTime;
                sprite.Play("pop", true);
                return;
            }
            HoldRider();
            holdTimer -= Engine.DeltaTime;
            if (holdTimer <= 0f)
                Launch();
        } else if (respawnTimer > 0f) {
            respawnTimer -= Engine.DeltaTime;
            if (respawnTimer <= 0f) {
                respawnTimer = 0f;
                sprite.Play("loop", true);
            }
        }
    }

    public void OnPlayer(Player player) => On.Celeste.Booster.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        if (BoostingPlayer || respawnTimer > 0f)
            return;
        BoostingPlayer = true;
        rider = player;
        holdTimer = HoldTime;
        sprite.Play("inside", true);
        HoldRider();
    }

    /// <summary>Keeps the rider's body centred in the bubble.</summary>
    void HoldRider() {
        rider.Position = Position + new Vector2(0f, 5f);
        rider.Speed = Vector2.Zero;
    }

    /// <summary>Sends the rider off along the aim (or the last aim when none is held).</summary>
    void Launch() {
        Vector2 aim = Input.Aim?.Value ?? Vector2.Zero;
        if (aim == Vector2.Zero)
            aim = Input.LastAim;
        if (aim == Vector2.Zero)
            aim = Vector2.UnitX;
        rider.Speed = Vector2.Normalize(aim) * LaunchSpeed;
        rider = null;
        BoostingPlayer = false;
        respawnTimer = RespawnTime;
        sprite.Play("pop", true);
    }
}

/// <summary>A blade going back and forth between two points while Moving; kills on touch.</summary>
public class TrackSpinner : Entity {
    public const float MoveTime = 1.2f;
    public Vector2 Start, End;
    public bool Moving = true;
    public float Percent;
    bool back;

    public TrackSpinner(Vector2 start, Vector2 end) : base(start) {
        Start = start;
        End = end;
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(new PlayerCollider(OnPlayer));
    }

    public override void Update() {
        base.Update();
        if (!Moving)
            return;
        Percent += (back ? -1f : 1f) * Engine.DeltaTime / MoveTime;
        if (Percent >= 1f || Percent <= 0f) {
            Percent = MathHelper.Clamp(Percent, 0f, 1f);
            back = !back;
        }
        Position = Vector2.Lerp(Start, End, Percent);
    }

    public void OnPlayer(Player player) => On.Celeste.TrackSpinner.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        if (player.Die(Objects.Away(this, player)) != null)
            Moving = false;
    }
}

/// <summary>A blade circling a centre while Moving; kills on touch.</summary>
public class RotateSpinner : Entity {
    public const float RotateTime = 1.8f;
    public Vector2 Pivot;
    public float Radius;
    public float Angle;
    public bool Moving = true;

    /// <summary>Circles center through start (by default 24 px to its right).</summary>
    public RotateSpinner(Vector2 center, Vector2? start = null) : base(start ?? center + new Vector2(24f, 0f)) {
        Pivot = center;
        Vector2 arm = Position - center;
        Radius = arm.Length();
        Angle = (float)Math.Atan2(arm.Y, arm.X);
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(new PlayerCollider(OnPlayer));
    }

    public override void Update() {
        base.Update();
        if (!Moving)
            return;
        Angle += MathHelper.TwoPi * Engine.DeltaTime / RotateTime;
        Position = Pivot + new Vector2((float)Math.Cos(Angle), (float)Math.Sin(Angle)) * Radius;
    }

    public void OnPlayer(Player player) => On.Celeste.RotateSpinner.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        if (player.Die(Objects.Away(this, player)) != null)
            Moving = false;
    }
}

/// <summary>A ball sliding along a line while moving, turning back at solids and the room's edge; kills on touch.</summary>
public class Slider : Entity {
    public const float Speed = 80f;
    public Vector2 Direction;
    public bool moving = true;

    public Slider(Vector2 position, Vector2? direction = null) : base(position) {
        Direction = direction ?? Vector2.UnitX;
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(new PlayerCollider(OnPlayer));
    }

    public override void Update() {
        base.Update();
        if (!moving)
            return;
        Vector2 next = Position + Direction * Speed * Engine.DeltaTime;
        bool outside = Scene is Level level && !level.Bounds.Contains(next);
        if (outside || CollideCheck<Solid>(next))
            Direction = -Direction;
        else
            Position = next;
    }

    public void OnPlayer(Player player) => On.Celeste.Slider.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        if (player.Die(Objects.Away(this, player)) != null)
            moving = false;
    }
}

/// <summary>A dust creature's look: eyes that blink, and dead eyes once it has hit a player.</summary>
public class DustGraphic : Component {
    public MTexture eyeTexture;
    /// <summary>Steps the blinking while set; not added to the entity (the graphic runs it itself).</summary>
    public Coroutine blink;
    public bool EyesOpen = true;

    public DustGraphic() : base(true, true) {
        eyeTexture = GFX.Game["danger/dustcreature/eyes00"];
        blink = new Coroutine(Blink(), false);
    }

    IEnumerator Blink() {
        while (true) {
            EyesOpen = true;
            yield return 2f;
            EyesOpen = false;
            yield return 0.1f;
        }
    }

    public override void Update() => blink?.Update();

    public void OnHitPlayer() => On.Celeste.DustGraphic.CallOnHitPlayer(this, s => s.orig_OnHitPlayer());

    void orig_OnHitPlayer() {
        eyeTexture = GFX.Game["danger/dustcreature/deadEyes00"];
        blink = null;
        EyesOpen = true;
    }
}

/// <summary>Theo in his crystal; Die shatters it, which kills the level's player.</summary>
public class TheoCrystal : Entity {
    public TheoCrystal(Vector2 position) : base(position) {
        Collider = new Hitbox(8f, 10f, -4f, -10f);
    }

    public void Die() => On.Celeste.TheoCrystal.CallDie(this, s => s.orig_Die());

    void orig_Die() {
        Collidable = false;
        Visible = false;
        Scene?.Tracker.GetEntity<Player>()?.Die(Vector2.Zero, true);
        RemoveSelf();
    }
}

/// <summary>An orb that throws a touching player upward and moves on to its next node (gone after the last).</summary>
public class BadelineBoost : Entity {
    public const float LaunchSpeed = 330f;
    public Vector2[] Nodes;
    public int NodeIndex;

    public BadelineBoost(params Vector2[] nodes) : base(nodes.Length > 0 ? nodes[0] : Vector2.Zero) {
        Nodes = nodes.Length > 0 ? nodes : new[] { Vector2.Zero };
        Collider = new Hitbox(16f, 16f, -8f, -8f);
        Add(new PlayerCollider(OnPlayer));
    }

    public void OnPlayer(Player player) => On.Celeste.BadelineBoost.CallOnPlayer(this, player, (s, p) => s.orig_OnPlayer(p));

    void orig_OnPlayer(Player player) {
        player.Speed = new Vector2(player.Speed.X, -LaunchSpeed);
        NodeIndex++;
        if (NodeIndex < Nodes.Length) {
            Position = Nodes[NodeIndex];
        } else {
            Collidable = false;
            RemoveSelf();
        }
    }
}
