/*
 * Stand-in for the game's player and what it stands on: Actor (whole-pixel moves against Solids, and
 * JumpThrus from above), Platform/Solid/JumpThru, a plain platformer Player (run, jump, dash, climb,
 * respawn intro) read from Celeste.Input, its hair, dead body, PlayerCollider, Holdable, and
 * Monocle's StateMachine.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Monocle {
    /// <summary>Holds the owner's state number; while Locked, changes are refused. The owner runs its states.</summary>
    public class StateMachine : Component {
        int state;
        public bool Locked;

        /// <summary>
        /// Inactive and without callbacks: Monocle's StateMachine is an active component that runs
        /// the begin, update and end routines registered for each state, and its State setter calls
        /// them on a change. Here the setter only stores the number, and Player starts and runs its
        /// states itself.
        /// </summary>
        public StateMachine() : base(false, false) {
        }

        public int State {
            get => state;
            set {
                if (!Locked)
                    state = value;
            }
        }
    }
}

namespace Celeste {
    public enum Facings { Right = 1, Left = -1 }

    /// <summary>Something carried by the player; the player only keeps a reference to it.</summary>
    public class Holdable : Component {
        /// <summary>
        /// An empty component: the game's Holdable also does the pick-up, carry and release
        /// handling, none of which exists here.
        /// </summary>
        public Holdable() : base(true, false) {
        }
    }

    /// <summary>Calls OnCollide when an updating player overlaps this component's collidable entity.</summary>
    public class PlayerCollider : Component {
        public Action<Player> OnCollide;

        /// <summary>
        /// Takes no collider of its own: the game's constructor also accepts optional colliders to
        /// use in place of the entity's, so this Check always tests the entity's own collider.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide) : base(false, false) {
            OnCollide = onCollide;
        }

        public bool Check(Player player) {
            if (Entity == null || !Entity.Collidable || !player.CollideCheck(Entity))
                return false;
            OnCollide?.Invoke(player);
            return true;
        }
    }

    public class Platform : Entity {
        /// <summary>Whether standing on it counts as safe ground.</summary>
        public bool Safe;

        public Platform(Vector2 position, bool safe) : base(position) {
            Safe = safe;
        }
    }

    public class Solid : Platform {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) {
            Collider = new Hitbox(width, height);
        }
    }

    /// <summary>A ledge 5 high that only stops what comes down onto it from above.</summary>
    public class JumpThru : Platform {
        public JumpThru(Vector2 position, int width, bool safe) : base(position, safe) {
            Collider = new Hitbox(width, 5f);
        }
    }

    /// <summary>An entity that moves in whole pixels, keeping the fractions as remainders.</summary>
    public class Actor : Entity {
        Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) {
        }

        public void ZeroRemainderX() => movementCounter.X = 0f;

        public void ZeroRemainderY() => movementCounter.Y = 0f;

        /// <summary>Moves by a fraction of pixels, keeping the rest for later; true when blocked.</summary>
        public bool MoveH(float moveH) => Step(ref movementCounter.X, moveH, MoveHExact);

        /// <summary>
        /// MoveH and MoveV take no collision callback: the game's versions accept one that is
        /// called with the collision that blocked the move, while these only return true.
        /// </summary>
        public bool MoveV(float moveV) => Step(ref movementCounter.Y, moveV, MoveVExact);

        static bool Step(ref float counter, float amount, Func<int, bool> exact) {
            counter += amount;
            int move = (int)Math.Round(counter);
            counter -= move;
            return move != 0 && exact(move);
        }

        /// <summary>Moves pixel by pixel, stopping before a Solid; true when blocked.</summary>
        public bool MoveHExact(int move) => MoveExact(move, Vector2.UnitX);

        /// <summary>Moves pixel by pixel, stopping before a Solid, or going down, before a JumpThru below.</summary>
        public bool MoveVExact(int move) => MoveExact(move, Vector2.UnitY);

        bool MoveExact(int move, Vector2 axis) {
            int sign = Math.Sign(move);
            for (; move != 0; move -= sign) {
                Vector2 next = Position + axis * sign;
                if (CollideCheck<Solid>(next) || axis.Y > 0f && sign > 0 && CollideFirstOutside<JumpThru>(next) != null) {
                    if (axis.X != 0f)
                        movementCounter.X = 0f;
                    else
                        movementCounter.Y = 0f;
                    return true;
                }
                Position = next;
            }
            return false;
        }

        /// <summary>What is directly underfoot: a Solid, else a JumpThru not already overlapped.</summary>
        public Platform Underfoot() =>
            (Platform)CollideFirst<Solid>(Position + Vector2.UnitY) ?? CollideFirstOutside<JumpThru>(Position + Vector2.UnitY);
    }

    /// <summary>The hair: a few nodes trailing from the head, in Color.</summary>
    public class PlayerHair : Component {
        public Color Color = Player.NormalHairColor;
        public List<Vector2> Nodes = new List<Vector2>();

        /// <summary>
        /// Built without a sprite: the game's PlayerHair takes the player's sprite in its
        /// constructor and draws from it, while this one only keeps colour and nodes.
        /// </summary>
        public PlayerHair() : base(false, true) {
        }

        public void MoveHairBy(Vector2 amount) {
            for (int i = 0; i < Nodes.Count; i++)
                Nodes[i] += amount;
        }

        internal void Follow(Vector2 head, int facing, bool applyGravity) {
            while (Nodes.Count < 4)
                Nodes.Add(head);
            Nodes[0] = head;
            Vector2 step = new Vector2(-facing * 2f, applyGravity ? 1.5f : 0f);
            for (int i = 1; i < Nodes.Count; i++)
                Nodes[i] = Vector2.Lerp(Nodes[i], Nodes[i - 1] + step, 0.5f);
        }
    }

    public class Player : Actor {
        /// <summary>How the player enters a room; here every intro but Respawn starts in the normal state.</summary>
        public enum IntroTypes { Transition, Respawn, None, WakeUp }

        /// <summary>
        /// StNormal to StSwim have the game's numbers, but the game numbers StDummy 11,
        /// StIntroRespawn 14, StReflectionFall 18 and StStarFly 19, so a raw state number from game
        /// code means another state here. IntroTypes also has fewer members than the game's enum.
        /// </summary>
        public const int StNormal = 0, StClimb = 1, StDash = 2, StSwim = 3, StIntroRespawn = 4, StStarFly = 5, StReflectionFall = 6, StDummy = 7;
        public const float MaxRun = 90f, RunAccel = 1000f, AirMult = 0.65f, Gravity = 900f, MaxFall = 160f;
        public const float JumpSpeed = -105f, JumpHBoost = 40f, JumpGraceTime = 0.1f, VarJumpTime = 0.2f, BounceSpeed = -140f;
        public const float DashSpeed = 240f, EndDashSpeed = 160f, DashTime = 0.15f;
        public const float ClimbUpSpeed = -45f, ClimbDownSpeed = 80f, ClimbMaxStamina = 110f;
        public const float IntroRespawnTime = 0.6f, StarFlyTime = 2f, StarFlySpeed = 140f;

        public static Color NormalHairColor = new Color(172, 50, 50);
        public static Color UsedHairColor = new Color(68, 183, 255);
        public static Color TwoDashesHairColor = new Color(255, 109, 239);
        public static Color FlashHairColor = Color.White;

        static readonly MethodInfo cameraTargetGetter = typeof(Player).GetProperty(nameof(CameraTarget)).GetGetMethod();

        public IntroTypes IntroType;
        public Vector2 Speed;
        public bool onGround;
        public bool OnSafeGround;
        public Vector2 PreviousPosition;
        public Facings Facing = Facings.Right;
        public bool Ducking;
        public bool Dead;
        public bool JustRespawned;
        public int Dashes;
        public int MaxDashes = 1;
        public float Stamina = ClimbMaxStamina;
        public float jumpGraceTimer;
        public float varJumpTimer;
        public Holdable Holding;
        public Color? OverrideHairColor;
        public Level level;
        public HashSet<Trigger> triggersInside = new HashSet<Trigger>();
        public StateMachine StateMachine;
        public Leader Leader;
        public PlayerHair Hair;
        public PlayerSprite Sprite;

        float varJumpSpeed, stateTimer, flashTimer;
        Vector2 dashDir, dashFrom;
        Color trailColor;
        int begun = -1;

        /// <summary>Also run again on a used object by the mod (Reincarnate): everything is made here.</summary>
        public Player(Vector2 position, PlayerSpriteMode mode) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Dashes = MaxDashes;
            PreviousPosition = position;
            Add(StateMachine = new StateMachine());
            Add(Leader = new Leader());
            Add(Hair = new PlayerHair());
            Add(Sprite = new PlayerSprite(mode));
        }

        public bool InControl => StateMachine.State is not (StDummy or StIntroRespawn or StReflectionFall);
        public bool DashAttacking => StateMachine.State == StDash;

        bool GrabHeld => Settings.Instance != null && Settings.Instance.GrabMode == GrabModes.Toggle ? Input.grabToggle : Input.Grab.Check;

        public override void Added(Scene scene) {
            base.Added(scene);
            level = scene as Level;
            JustRespawned = IntroType == IntroTypes.Respawn;
            SetState(IntroType == IntroTypes.Respawn ? StIntroRespawn : StNormal);
        }

        public override void Update() => global::On.Celeste.Player.CallUpdate(this, p => p.orig_Update());

        void orig_Update() {
            if (Dead)
                return;
            float dt = Engine.DeltaTime;
            PreviousPosition = Position;
            base.Update();

            Platform under = Speed.Y >= 0f ? Underfoot() : null;
            onGround = under != null;
            OnSafeGround = onGround && under.Safe;
            int state = StateMachine.State;
            if (onGround) {
                jumpGraceTimer = JumpGraceTime;
                if (state != StDash) {
                    RefillDash();
                    RefillStamina();
                }
            } else if (jumpGraceTimer > 0f)
                jumpGraceTimer -= dt;
            if (varJumpTimer > 0f)
                varJumpTimer -= dt;
            if (flashTimer > 0f)
                flashTimer -= dt;

            if (state != begun)
                Begin(state);
            switch (state) {
                case StNormal:
                case StSwim:
                    NormalUpdate(dt);
                    break;
                case StClimb:
                    ClimbUpdate(dt);
                    break;
                case StDash:
                    Speed = dashDir * DashSpeed;
                    if ((stateTimer -= dt) <= 0f) {
                        Speed = dashDir * EndDashSpeed;
                        SetState(StNormal);
                    }
                    break;
                case StIntroRespawn:
                case StStarFly:
                    // The respawn intro holds still; star fly steers along Aim. Both end on a timer.
                    Speed = state == StIntroRespawn ? Vector2.Zero : Speed + (Input.Aim.Value * StarFlySpeed - Speed) * Math.Min(1f, 6f * dt);
                    if ((stateTimer -= dt) <= 0f)
                        SetState(StNormal);
                    break;
                default:
                    Speed.X = Approach(Speed.X, 0f, RunAccel * dt);
                    Speed.Y = onGround ? 0f : Approach(Speed.Y, MaxFall, Gravity * dt);
                    break;
            }

            if (JustRespawned && Speed != Vector2.Zero)
                JustRespawned = false;
            if (MoveH(Speed.X * dt))
                Speed.X = 0f;
            if (MoveV(Speed.Y * dt)) {
                if (Speed.Y < 0f)
                    varJumpTimer = 0f;
                Speed.Y = 0f;
            }

            if (level != null && level.Bounds.Height > 0 && !level.Transitioning && Top > level.Bounds.Bottom) {
                Die(-Vector2.UnitY);
                return;
            }
            if (level != null && !level.Transitioning) {
                // Past the room's side or top: on into the room there, else held at the edge.
                Rectangle bounds = level.Bounds;
                Vector2 dir = new Vector2(Left < bounds.Left ? -1f : Right > bounds.Right ? 1f : 0f, Bottom < bounds.Top ? -1f : 0f);
                if (dir != Vector2.Zero && level.RoomAt(Center + dir * 8f) != null) {
                    level.NextLevel(Position + dir * 8f, dir);
                    return;
                }
                X = MathHelper.Clamp(X, bounds.Left + 4f, bounds.Right - 4f);
                // The view follows the player; with several players the mod decides which move stands.
                level.Camera.Position = level.CameraFor(this);
            }
            UpdateTriggers();
            if (Collidable && Scene != null)
                foreach (Component component in Scene.Tracker.GetComponents<PlayerCollider>()) {
                    if (Dead)
                        return;
                    ((PlayerCollider)component).Check(this);
                }
            if (Dead)
                return;

            UpdateHair(true);
            Sprite.Scale = new Vector2(Approach(Sprite.Scale.X, 1f, 1.75f * dt), Approach(Sprite.Scale.Y, 1f, 1.75f * dt));
            Animate();
        }

        void NormalUpdate(float dt) {
            int moveX = Input.MoveX.Value;
            Ducking = onGround && Input.MoveY.Value > 0;
            if (Input.Dash.Pressed && Dashes > 0) {
                StartDash();
                return;
            }
            if (moveX != 0)
                Facing = (Facings)moveX;
            if (GrabHeld && Speed.Y >= 0f && !Ducking && WallAt((int)Facing)) {
                SetState(StClimb);
                return;
            }
            Speed.X = Approach(Speed.X, Ducking ? 0f : moveX * MaxRun, RunAccel * (onGround ? 1f : AirMult) * dt);
            if (Input.Jump.Pressed && jumpGraceTimer > 0f)
                Jump();
            else if (!onGround)
                Speed.Y = Approach(Speed.Y, MaxFall, Gravity * dt);
            if (varJumpTimer > 0f) {
                if (Input.Jump.Check)
                    Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
                else
                    varJumpTimer = 0f;
            }
        }

        void ClimbUpdate(float dt) {
            int facing = (int)Facing;
            if (Input.Dash.Pressed && Dashes > 0) {
                StartDash();
                return;
            }
            if (Input.Jump.Pressed) {
                SetState(StNormal);
                Jump();
                return;
            }
            if (!GrabHeld || !WallAt(facing)) {
                SetState(StNormal);
                return;
            }
            int moveY = Input.MoveY.Value;
            Speed.X = 0f;
            Speed.Y = moveY < 0 ? ClimbUpSpeed : moveY > 0 ? ClimbDownSpeed : 0f;
        }

        void StartDash() {
            Input.Dash.ConsumeBuffer();
            Dashes = Math.Max(0, Dashes - 1);
            SetState(StDash);
        }

        void Jump() {
            Input.Jump.ConsumeBuffer();
            jumpGraceTimer = 0f;
            varJumpTimer = VarJumpTime;
            Speed.X += JumpHBoost * Input.MoveX.Value;
            Speed.Y = JumpSpeed;
            varJumpSpeed = Speed.Y;
            Sprite.Scale = new Vector2(0.6f, 1.4f);
            Audio.Play("event:/char/madeline/jump", BottomCenter);
        }

        /// <summary>Changes state (refused while the machine is Locked) and starts the new state.</summary>
        void SetState(int state) {
            StateMachine.State = state;
            if (StateMachine.State == state)
                Begin(state);
        }

        /// <summary>Starts a state, whether this player or someone else set it.</summary>
        void Begin(int state) {
            begun = state;
            switch (state) {
                case StDash:
                    Vector2 aim = Input.Aim.Value;
                    Vector2 dir = new Vector2(Math.Abs(aim.X) >= 0.38f ? Math.Sign(aim.X) : 0f, Math.Abs(aim.Y) >= 0.38f ? Math.Sign(aim.Y) : 0f);
                    dashDir = dir == Vector2.Zero ? new Vector2((int)Facing, 0f) : Vector2.Normalize(dir);
                    if (dashDir.X != 0f)
                        Facing = (Facings)Math.Sign(dashDir.X);
                    Speed = dashDir * DashSpeed;
                    dashFrom = Position;
                    stateTimer = DashTime;
                    trailColor = GetTrailColor(Dashes > 0);
                    Audio.Play("event:/char/madeline/dash", Position);
                    break;
                case StIntroRespawn:
                case StStarFly:
                    stateTimer = state == StIntroRespawn ? IntroRespawnTime : StarFlyTime;
                    break;
            }
        }

        bool WallAt(int dir) => CollideCheck<Solid>(Position + new Vector2(dir, 0f));

        static float Approach(float value, float target, float step) =>
            value < target ? Math.Min(value + step, target) : Math.Max(value - step, target);

        void Animate() {
            int state = StateMachine.State;
            string id = state == StDash ? "dash" : state == StClimb ? "climbUp" : Ducking ? "duck"
                : !onGround ? (Speed.Y < 0f ? "jumpFast" : "fallSlow") : Speed.X != 0f ? "runFast" : "idle";
            if (Sprite.Animations.ContainsKey(id))
                Sprite.Play(id, false);
        }

        /// <summary>Enters the triggers it now overlaps and leaves the ones it no longer does.</summary>
        void UpdateTriggers() {
            if (Scene == null)
                return;
            foreach (Entity entity in Scene.Tracker.GetEntities<Trigger>()) {
                Trigger trigger = (Trigger)entity;
                bool inside = Collidable && trigger.Collidable && CollideCheck(trigger);
                if (inside && triggersInside.Add(trigger)) {
                    trigger.Triggered = true;
                    trigger.PlayerIsInside = true;
                    trigger.OnEnter(this);
                } else if (!inside && triggersInside.Remove(trigger)) {
                    trigger.Triggered = false;
                    trigger.PlayerIsInside = false;
                    trigger.OnLeave(this);
                }
            }
            triggersInside.RemoveWhere(trigger => trigger.Scene != Scene);
        }

        public void CleanUpTriggers() {
            foreach (Trigger trigger in new List<Trigger>(triggersInside)) {
                trigger.Triggered = false;
                trigger.PlayerIsInside = false;
                trigger.OnLeave(this);
            }
            triggersInside.Clear();
        }

        public bool RefillDash() {
            if (Dashes >= MaxDashes)
                return false;
            Dashes = MaxDashes;
            flashTimer = 0.1f;
            return true;
        }

        public void RefillStamina() => Stamina = ClimbMaxStamina;

        /// <summary>
        /// Only clears the reference: the game's Drop also releases the held object through its
        /// Holdable.
        /// </summary>
        public void Drop() => Holding = null;

        /// <summary>Bounces up off something whose top is at fromY, with dash and stamina back.</summary>
        public void Bounce(float fromY) {
            SetState(StNormal);
            MoveVExact((int)(fromY - Bottom));
            RefillDash();
            RefillStamina();
            jumpGraceTimer = 0f;
            varJumpTimer = VarJumpTime;
            Speed.Y = BounceSpeed;
            varJumpSpeed = Speed.Y;
            Sprite.Scale = new Vector2(0.6f, 1.4f);
        }

        /// <summary>Where the camera aims: the player in the middle of a 320x180 view, kept in the room.</summary>
        public Vector2 CameraTarget => Hook.Route(cameraTargetGetter, this, p => p.orig_CameraTarget());

        Vector2 orig_CameraTarget() {
            Vector2 at = new Vector2(X - 160f, Y - 90f);
            if (level != null) {
                Rectangle bounds = level.Bounds;
                at.X = MathHelper.Clamp(at.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - 320));
                at.Y = MathHelper.Clamp(at.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - 180));
            }
            return at;
        }

        public void UpdateHair(bool applyGravity) =>
            global::On.Celeste.Player.CallUpdateHair(this, applyGravity, (p, g) => p.orig_UpdateHair(g));

        void orig_UpdateHair(bool applyGravity) {
            if (OverrideHairColor.HasValue)
                Hair.Color = OverrideHairColor.Value;
            else if (flashTimer > 0f)
                Hair.Color = FlashHairColor;
            else if (Dashes == 0)
                Hair.Color = Color.Lerp(Hair.Color, UsedHairColor, Math.Min(1f, 6f * Engine.DeltaTime));
            else
                Hair.Color = Dashes >= 2 ? TwoDashesHairColor : NormalHairColor;
            Hair.Follow(Position + new Vector2(0f, Ducking ? -6f : -9f), (int)Facing, applyGravity);
        }

        /// <summary>
        /// Looks only at wasDashB: the game's version also checks the sprite mode and returns
        /// Badeline's colours when the player is drawn as her.
        /// </summary>
        public Color GetTrailColor(bool wasDashB) =>
            global::On.Celeste.Player.CallGetTrailColor(this, wasDashB, (p, b) => p.orig_GetTrailColor(b));

        Color orig_GetTrailColor(bool wasDashB) => wasDashB ? NormalHairColor : UsedHairColor;

        public void ResetSprite(PlayerSpriteMode mode) =>
            global::On.Celeste.Player.CallResetSprite(this, mode, (p, m) => p.orig_ResetSprite(m));

        void orig_ResetSprite(PlayerSpriteMode mode) {
            Remove(Sprite);
            Add(Sprite = new PlayerSprite(mode));
        }

        public override void Render() => global::On.Celeste.Player.CallRender(this, p => p.orig_Render());

        void orig_Render() {
            if (StateMachine.State == StDash)
                Draw.Rect(dashFrom.X - 4f, dashFrom.Y - 11f, 8f, 11f, trailColor * 0.5f);
            base.Render();
        }

        /// <summary>
        /// Kills the player: Dead, out of the scene, followers let go, and a dead body in its place.
        /// Null when already dead, or invincible and not forced.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            global::On.Celeste.Player.CallDie(this, direction, evenIfInvincible, registerDeathInStats, (p, d, e, r) => p.orig_Die(d, e, r));

        PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
            Scene scene = Scene;
            if (Dead || scene == null || !evenIfInvincible && SaveData.Instance != null && SaveData.Instance.Assists.Invincible)
                return null;
            Dead = true;
            Drop();
            Speed = Vector2.Zero;
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            Leader.LoseFollowers();
            scene.Add(body);
            RemoveSelf();
            Audio.Play("event:/char/madeline/death", Position);
            return body;
        }
    }

    /// <summary>What a death leaves: a body that ends after a moment (or on a Confirm press) and reloads the room.</summary>
    public class PlayerDeadBody : Entity {
        public const float Duration = 0.8f;

        public bool finished;
        public bool HasGolden;
        float timer;

        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) {
            Depth = -100;
            foreach (Follower follower in player.Leader.Followers)
                if (follower.Entity is Strawberry berry && berry.Golden)
                    HasGolden = true;
        }

        public override void Update() => global::On.Celeste.PlayerDeadBody.CallUpdate(this, b => b.orig_Update());

        void orig_Update() {
            base.Update();
            if (finished)
                return;
            timer += Engine.DeltaTime;
            if (timer >= Duration || timer > 0.2f && Input.MenuConfirm?.Pressed == true)
                End();
        }

        public void End() => global::On.Celeste.PlayerDeadBody.CallEnd(this, b => b.orig_End());

        /// <summary>
        /// There is no DeathAction here: the game's body runs that action when one is set and
        /// reloads the level only otherwise, while this one always reloads a Level.
        /// </summary>
        void orig_End() {
            if (finished)
                return;
            finished = true;
            if (Scene is Level level)
                level.Reload();
            else
                RemoveSelf();
        }
    }
}
