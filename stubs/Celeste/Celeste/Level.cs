/*
 * Stand-in for the game's Level and the small level-side types the mod names: rooms built from
 * delegates, loading, reloading and room transitions, a camera that follows the primary player,
 * cutscenes, lookouts, triggers, tags, and recorded sound (dust and displacement draw nothing).
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Monocle {
    /// <summary>A 320x180 view onto the level; Position is its top-left corner.</summary>
    public class Camera {
        public Vector2 Position { get; set; }
        public int Width { get; }
        public int Height { get; }

        public Camera(int width = 320, int height = 180) {
            Width = width;
            Height = height;
        }

        public float X { get => Position.X; set => Position = new Vector2(value, Position.Y); }
        public float Y { get => Position.Y; set => Position = new Vector2(Position.X, value); }
    }

    /// <summary>A tag bit; each new tag takes the next bit.</summary>
    public class BitTag {
        static int next;

        public readonly int ID;
        public readonly int Value;

        public BitTag() {
            ID = next++;
            Value = 1 << ID;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }
}

namespace Celeste {
    public static class Tags {
        public static readonly BitTag Global = new BitTag();
        public static readonly BitTag HUD = new BitTag();
    }

    public struct PlayerInventory {
        public bool Backpack;

        public static readonly PlayerInventory Default = new PlayerInventory { Backpack = true };
    }

    public class Session {
        /// <summary>The current room's name.</summary>
        public string Level;
        public Vector2? RespawnPoint;
        public PlayerInventory Inventory = PlayerInventory.Default;
    }

    public class Level : Scene {
        public const int TransitionFrames = 10;

        /// <summary>Room builders by name: each places solids, entities, DefaultSpawnPoint and Bounds.</summary>
        public Dictionary<string, Action<Level>> Rooms = new Dictionary<string, Action<Level>>();
        /// <summary>When set, the next NextLevel goes to this room instead of the one holding its point.</summary>
        public string NextRoom;

        public Camera Camera = new Camera();
        public Session Session = new Session();
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public Rectangle Bounds;
        public Vector2 DefaultSpawnPoint;
        public bool Completed;
        public bool Transitioning;
        public bool Frozen;
        public bool CanRetry = true;
        public float Zoom = 1f;
        public bool InCutscene;
        public bool SkippingCutscene;
        public PlayerDeadBody RetryPlayerCorpse;

        string transitionTo;
        Vector2? transitionAt;
        Vector2 transitionCameraFrom;
        int transitionFrame;

        public bool IsInBounds(Vector2 position) =>
            position.X >= Bounds.Left && position.X <= Bounds.Right && position.Y >= Bounds.Top && position.Y <= Bounds.Bottom;

        // === rooms ==================================================================

        /// <summary>
        /// Clears the room, builds the room named by Session.Level and puts a player in it: a new one
        /// at the respawn point, or for a transition the primary player moved to the transition point.
        /// </summary>
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            On.Celeste.Level.CallLoadLevel(this, playerIntro, isFromLoader, (s, i, f) => s.orig_LoadLevel(i, f));

        void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader) {
            bool transition = playerIntro == Player.IntroTypes.Transition;
            RemoveRoomEntities(transition || Transitioning);
            if (Session.Level == null || !Rooms.TryGetValue(Session.Level, out Action<Level> build))
                throw new InvalidOperationException($"No room named '{Session.Level}' in Level.Rooms.");
            build(this);

            Player player = transition ? Tracker.GetEntity<Player>() : null;
            if (player != null) {
                if (transitionAt.HasValue)
                    player.Position = transitionAt.Value;
            }
            else {
                PlayerSpriteMode mode = Session.Inventory.Backpack ? PlayerSpriteMode.Madeline : PlayerSpriteMode.MadelineNoBackpack;
                player = new Player(Session.RespawnPoint ?? DefaultSpawnPoint, mode) { IntroType = playerIntro };
                Add(player);
            }
            Entities.UpdateLists();
            if (!transition)
                Camera.Position = CameraFor(player);
        }

        /// <summary>Removes the room's entities (all but Global ones; players are kept during a transition).</summary>
        public void UnloadLevel() => On.Celeste.Level.CallUnloadLevel(this, s => s.orig_UnloadLevel());

        void orig_UnloadLevel() => RemoveRoomEntities(Transitioning);

        void RemoveRoomEntities(bool keepTravellers) {
            foreach (Entity entity in new List<Entity>(Entities)) {
                if (entity.TagCheck(Tags.Global))
                    continue;
                if (keepTravellers && (entity is Player || entity.Get<Follower>()?.Leader != null))
                    continue;
                Remove(entity);
            }
        }

        /// <summary>The room again from its respawn point, as a dead body's End asks.</summary>
        public void Reload() {
            RetryPlayerCorpse = null;
            UnloadLevel();
            LoadLevel(Player.IntroTypes.Respawn, false);
        }

        /// <summary>
        /// Starts a transition to NextRoom, or to the room whose bounds hold `at`; the room is
        /// swapped on the next level update and the camera pans for TransitionFrames frames.
        /// </summary>
        public void NextLevel(Vector2 at, Vector2 dir) =>
            On.Celeste.Level.CallNextLevel(this, at, dir, (s, a, d) => s.orig_NextLevel(a, d));

        void orig_NextLevel(Vector2 at, Vector2 dir) {
            if (Transitioning)
                return;
            string next = NextRoom ?? RoomAt(at);
            NextRoom = null;
            if (next == null || !Rooms.ContainsKey(next))
                return;
            Transitioning = true;
            transitionTo = next;
            transitionAt = at;
            transitionFrame = 0;
        }

        /// <summary>The first other room whose bounds, once built on a scratch level, hold the point.</summary>
        internal string RoomAt(Vector2 at) {
            foreach (KeyValuePair<string, Action<Level>> room in Rooms) {
                if (room.Key == Session.Level)
                    continue;
                Level probe = new Level();
                room.Value(probe);
                if (probe.Bounds.Contains(at))
                    return room.Key;
            }
            return null;
        }

        void UpdateTransition() {
            if (transitionTo != null) {
                string room = transitionTo;
                transitionTo = null;
                transitionCameraFrom = Camera.Position;
                UnloadLevel();
                Session.Level = room;
                Session.RespawnPoint = null;
                LoadLevel(Player.IntroTypes.Transition, false);
                transitionAt = null;
            }
            transitionFrame++;
            Player player = Tracker.GetEntity<Player>();
            Vector2 to = player != null ? CameraFor(player) : Camera.Position;
            Camera.Position = Vector2.Lerp(transitionCameraFrom, to, Math.Min(1f, transitionFrame / (float)TransitionFrames));
            if (transitionFrame >= TransitionFrames)
                Transitioning = false;
        }

        // === frame ==================================================================

        public override void Update() => On.Celeste.Level.CallUpdate(this, s => s.orig_Update());

        void orig_Update() {
            if (Paused)
                return;
            if (Transitioning) {
                UpdateTransition();
                return;
            }
            TimeActive += Engine.DeltaTime;
            Entities.Update();
        }

        /// <summary>The player's camera target, kept so the view stays inside the room's bounds.</summary>
        internal Vector2 CameraFor(Player player) {
            Vector2 target = player.CameraTarget;
            if (Bounds.Width > 0 && Bounds.Height > 0) {
                target.X = MathHelper.Clamp(target.X, Bounds.Left, Math.Max(Bounds.Left, Bounds.Right - Camera.Width));
                target.Y = MathHelper.Clamp(target.Y, Bounds.Top, Math.Max(Bounds.Top, Bounds.Bottom - Camera.Height));
            }
            return target;
        }

        // === cutscenes ==============================================================

        public void StartCutscene(Action<Level> onSkip, bool fadeInOnSkip = true, bool endingChapterAfterCutscene = false, bool resetZoomOnSkip = true) =>
            On.Celeste.Level.CallStartCutscene(this, onSkip, fadeInOnSkip, endingChapterAfterCutscene, resetZoomOnSkip,
                (s, o, f, e, r) => s.orig_StartCutscene(o, f, e, r));

        void orig_StartCutscene(Action<Level> onSkip, bool fadeInOnSkip, bool endingChapterAfterCutscene, bool resetZoomOnSkip) {
            InCutscene = true;
            SkippingCutscene = false;
        }

        public void EndCutscene() {
            InCutscene = false;
            SkippingCutscene = false;
        }
    }

    /// <summary>The screen's displacement effects; nothing is drawn here.</summary>
    public class DisplacementRenderer {
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f,
            Func<float, float> alphaEaser = null, Func<float, float> radiusEaser = null) {
        }
    }

    /// <summary>Records the name of every sound event played.</summary>
    public static class Audio {
        public static readonly List<string> Played = new List<string>();

        public static EventInstance Play(string path, Vector2 position) {
            Played.Add(path);
            return new EventInstance();
        }
    }

    /// <summary>Dust particles; nothing is drawn here.</summary>
    public static class Dust {
        public static void Burst(Vector2 position, float direction, int count = 1) {
        }
    }

    public static class Distort {
        public static float GameRate = 1f;
        public static float Anxiety;
    }

    /// <summary>Marks its entity's area as ground a player may not be returned onto.</summary>
    public class SafeGroundBlocker : Component {
        public SafeGroundBlocker() : base(true, false) {
        }

        /// <summary>True when the player overlaps this component's entity.</summary>
        public bool Check(Player player) => Entity != null && Entity.Collidable && player.CollideCheck(Entity);
    }

    /// <summary>Called when the level ends or restarts.</summary>
    public class LevelEndingHook : Component {
        public Action OnEnd;

        public LevelEndingHook(Action onEnd) : base(true, false) {
            OnEnd = onEnd;
        }
    }

    /// <summary>A box the player enters and leaves; the player's update calls OnEnter and OnLeave.</summary>
    public class Trigger : Entity {
        public bool Triggered;
        public bool PlayerIsInside;

        public Trigger(Vector2 position, float width, float height) : base(position) {
            Collider = new Hitbox(width, height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) {
            Triggered = true;
            PlayerIsInside = true;
        }

        public virtual void OnLeave(Player player) {
            PlayerIsInside = false;
        }
    }

    /// <summary>
    /// A cutscene: added to a level it starts the level's cutscene; EndCutscene ends the level's
    /// cutscene and removes the entity.
    /// </summary>
    public class CutsceneEntity : Entity {
        public bool FadeInOnSkip;
        public bool EndingChapterAfter;
        public bool Running;
        public Level Level;

        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) {
            On.Celeste.CutsceneEntity.CallCtor(this, fadeInOnSkip, endingChapterAfter, (s, f, e) => s.orig_ctor(f, e));
        }

        void orig_ctor(bool fadeInOnSkip, bool endingChapterAfter) {
            FadeInOnSkip = fadeInOnSkip;
            EndingChapterAfter = endingChapterAfter;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Start();
        }

        public void Start() => On.Celeste.CutsceneEntity.CallStart(this, s => s.orig_Start());

        void orig_Start() {
            if (Level == null)
                return;
            Running = true;
            Level.StartCutscene(level => EndCutscene(level), FadeInOnSkip, EndingChapterAfter, true);
        }

        public void EndCutscene(Level level, bool removeSelf = true) {
            if (!Running)
                return;
            Running = false;
            level.EndCutscene();
            if (removeSelf)
                RemoveSelf();
        }
    }

    /// <summary>
    /// A lookout: Interact puts the player in the dummy state and holds them until Jump or Dash is
    /// pressed (from the next frame on), StopInteracting is called, or the player is gone.
    /// </summary>
    public class Lookout : Entity {
        public bool interacting;
        public Player User;
        int framesInUse;

        public Lookout(Vector2 position) : base(position) {
            Collider = new Hitbox(4f, 8f, -2f, -8f);
        }

        public void Interact(Player player) => On.Celeste.Lookout.CallInteract(this, player, (s, p) => s.orig_Interact(p));

        void orig_Interact(Player player) {
            if (interacting || player == null || player.Dead)
                return;
            interacting = true;
            User = player;
            framesInUse = 0;
            player.Speed = Vector2.Zero;
            player.StateMachine.State = Player.StDummy;
            Audio.Play("event:/game/general/lookout_use", Position);
        }

        public void StopInteracting() {
            if (!interacting)
                return;
            interacting = false;
            if (User != null && User.StateMachine.State == Player.StDummy)
                User.StateMachine.State = Player.StNormal;
            User = null;
        }

        public override void Update() {
            base.Update();
            if (!interacting)
                return;
            if (User == null || User.Dead || User.Scene != Scene) {
                StopInteracting();
                return;
            }
            if (framesInUse++ > 0 && (Input.Jump?.Pressed == true || Input.Dash?.Pressed == true)) {
                Input.Jump?.ConsumeBuffer();
                Input.Dash?.ConsumeBuffer();
                StopInteracting();
            }
        }
    }

    public class NPC : Entity {
        public NPC(Vector2 position) : base(position) {
        }
    }
}
