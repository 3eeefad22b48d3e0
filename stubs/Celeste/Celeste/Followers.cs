/*
 * Stand-in for what follows a player: the chasers BadelineOldsite (along the player's path, a
 * delay behind) and AngryOshiro, and Strawberry and Key, which trail a Leader through Follower.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

/// <summary>
/// The chaser: after StartChasingRoutine has found its player it follows that player's path a
/// delay behind (0.5 s per index + 1) and kills a player it touches.
/// </summary>
public class BadelineOldsite : Entity {
    public int index;
    public Player player;
    public bool following;
    public bool Hovering;
    public PlayerSprite Sprite;
    public Component occlude;
    readonly Queue<(float Time, Vector2 Position)> path = new Queue<(float, Vector2)>();
    float chaseTime;

    public BadelineOldsite(Vector2 position, int index) : base(position) {
        this.index = index;
        Collider = new Hitbox(6f, 6f, -3f, -7f);
        Depth = -1;
        Visible = Collidable = false;
        Hovering = true;
        Add(new PlayerCollider(OnPlayer));
        Add(Sprite = new PlayerSprite(PlayerSpriteMode.Badeline));
        Sprite.Play("fallSlow");
    }

    public float Delay => 0.5f * (index + 1);

    public override void Added(Scene scene) {
        base.Added(scene);
        Add(new Coroutine(StartChasingRoutine(scene as Level)));
    }

    /// <summary>Waits a second, takes the level's first player, and starts following it.</summary>
    public IEnumerator StartChasingRoutine(Level level) {
        Hovering = true;
        yield return 1f;
        Scene scene = (Scene)level ?? Scene;
        while ((player = scene?.Tracker.GetEntity<Player>()) == null || player.Dead)
            yield return null;
        path.Clear();
        chaseTime = 0f;
        following = true;
        Hovering = false;
        Visible = Collidable = true;
        if (occlude == null)
            Add(occlude = new Component(false, false));
    }

    public override void Update() => On.Celeste.BadelineOldsite.CallUpdate(this, s => s.orig_Update());

    void orig_Update() {
        base.Update();
        if (!following || player == null) {
            path.Clear();
            return;
        }
        chaseTime += Engine.DeltaTime;
        path.Enqueue((chaseTime, player.Position));
        while (path.Count > 0 && path.Peek().Time <= chaseTime - Delay)
            Position = path.Dequeue().Position;
    }

    void OnPlayer(Player touched) {
        if (following)
            touched.Die(Objects.Away(this, touched));
    }
}

/// <summary>Follows the level's first player (Tracker.GetEntity&lt;Player&gt;) sideways.</summary>
public class AngryOshiro : Entity {
    public const float Speed = 100f;

    public AngryOshiro(Vector2 position) : base(position) {
        Collider = new Hitbox(28f, 28f, -14f, -14f);
    }

    public override void Update() {
        base.Update();
        Player target = Scene?.Tracker.GetEntity<Player>();
        if (target != null)
            X = Objects.Approach(X, target.X, Speed * Engine.DeltaTime);
    }
}

/// <summary>Joins the Leader of a player that touches it; when let go it floats back to start.</summary>
public class Strawberry : Entity {
    public const float ReturnSpeed = 120f;
    public bool Golden;
    public Follower Follower;
    public Vector2 start;

    public Strawberry(Vector2 position, bool golden = false) : base(position) {
        Golden = golden;
        start = position;
        Collider = new Hitbox(14f, 14f, -7f, -7f);
        Add(Follower = new Follower());
        Add(new PlayerCollider(OnPlayer));
    }

    void OnPlayer(Player player) {
        if (Follower.Leader == null)
            player.Leader.GainFollower(Follower);
    }

    public override void Update() {
        base.Update();
        if (Follower.Leader == null && Position != start)
            Position = Objects.Approach(Position, start, ReturnSpeed * Engine.DeltaTime);
    }
}

/// <summary>Joins the Leader of a player that touches it, and stays where it is let go.</summary>
public class Key : Entity {
    public Follower Follower;

    public Key(Vector2 position) : base(position) {
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(Follower = new Follower());
        Add(new PlayerCollider(OnPlayer));
    }

    void OnPlayer(Player player) {
        if (Follower.Leader == null)
            player.Leader.GainFollower(Follower);
    }
}

/// <summary>Makes its entity trail its Leader's entity, each follower a little further behind.</summary>
public class Follower : Component {
    public const float CatchUp = 8f;
    public Leader Leader;

    public Follower() : base(true, false) {
    }

    public override void Update() {
        if (Leader?.Entity == null || Entity == null)
            return;
        Vector2 target = Leader.TrailPoint(Leader.Followers.IndexOf(this));
        Entity.Position += (target - Entity.Position) * Math.Min(1f, CatchUp * Engine.DeltaTime);
    }
}

/// <summary>Keeps followers and the trail of points its entity went through, newest first.</summary>
public class Leader : Component {
    public const float Step = 4f;
    public const int Spacing = 3;
    public List<Follower> Followers = new List<Follower>();
    /// <summary>Where followers hang relative to the entity's position.</summary>
    public Vector2 Offset = new Vector2(0f, -16f);
    readonly List<Vector2> trail = new List<Vector2>();

    public Leader() : base(true, false) {
    }

    public void GainFollower(Follower follower) {
        if (follower.Leader == this && Followers.Contains(follower))
            return;
        follower.Leader?.LoseFollower(follower);
        Followers.Add(follower);
        follower.Leader = this;
    }

    public void LoseFollower(Follower follower) {
        Followers.Remove(follower);
        if (follower.Leader == this)
            follower.Leader = null;
    }

    public void LoseFollowers() {
        foreach (Follower follower in Followers)
            if (follower.Leader == this)
                follower.Leader = null;
        Followers.Clear();
    }

    public override void Update() {
        Vector2 at = Entity.Position + Offset;
        if (trail.Count == 0 || Vector2.Distance(trail[0], at) >= Step)
            trail.Insert(0, at);
        int keep = (Followers.Count + 1) * Spacing + 1;
        if (trail.Count > keep)
            trail.RemoveRange(keep, trail.Count - keep);
    }

    /// <summary>The point the follower at this place in line heads for.</summary>
    public Vector2 TrailPoint(int place) {
        if (trail.Count == 0)
            return Entity.Position + Offset;
        return trail[Math.Min((Math.Max(place, 0) + 1) * Spacing, trail.Count - 1)];
    }
}
