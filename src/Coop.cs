/*
 * Holds the shared co-op state for one level: up to four player slots with their bodies, per-slot
 * info and death bookkeeping, plus which player is pinned, leading, updating or standing in as
 * context. Every query here reads the parallel slot arrays, and a slot counts as active only while
 * its player is in the level, alive and in Active mode. Before each non-player entity updates,
 * BeforeEntityUpdate chooses one player, moves it to the front of the tracker's player list and
 * pushes that slot's input, so the game's single-player lookups see that player; EndContext undoes
 * this. OnFreshLoad wipes all of it and seats slot 0 and the wanted extra slots whenever a level
 * loads.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop;

public static partial class Coop
{
    /// <summary>
    /// Size of every per-slot array; slot 0 is always the player the level itself created.
    /// </summary>
    public const int Slots = 4;
    /// <summary>
    /// Half-width and half-height of the box around the leader's camera target that CameraTarget
    /// clamps the combined target into.
    /// </summary>
    const float LeaderSlackX = 80f;
    const float LeaderSlackY = 40f;
    /// <summary>
    /// Seconds a non-leading active player may stay off screen while in control before FrameEnd
    /// bubbles them.
    /// </summary>
    const float OffscreenBubbleDelay = 0.9f;
    /// <summary>
    /// Seconds a bubble must have existed (ModeTime) before CanPop lets it pop.
    /// </summary>
    const float BubblePopDelay = 0.35f;
    /// <summary>
    /// Seconds a tucked player waits for a safe partner before ReleaseAuto turns them into an
    /// auto-dropping bubble.
    /// </summary>
    const float TuckedBubbleDelay = 1.2f;
    /// <summary>
    /// Seconds a bubble button must be held before UpdateRestartHold restarts the room.
    /// </summary>
    public const float RestartHoldTime = 1f;
    const float StartRetryWindow = 2f;

    /// <summary>
    /// While set, DefaultPrimary returns this player and SetContextFor makes no per-entity choice;
    /// set for the transition leader and the cutscene or lookout player.
    /// </summary>
    public static Player Pinned;
    /// <summary>
    /// Read by Instigator and NoteCutsceneMaker ahead of Context, as the player whose own update is
    /// in progress.
    /// </summary>
    public static Player Updating;
    /// <summary>
    /// Player leading a room change, from BeginTransition until EndTransition; the others ride
    /// along as bubbles meanwhile.
    /// </summary>
    public static Player TransitionLeader;
    /// <summary>
    /// While set, Watchdog brings nobody back and no restart hold is counted.
    /// </summary>
    public static bool ReloadPending;
    /// <summary>
    /// Makes RestartsRoom true for any death.
    /// </summary>
    public static bool ForceRestart;
    public static BadelineBoost BoostUsed;
    public static Player BoostRider;
    /// <summary>
    /// Chosen by UpdateLeader; the camera slack and off-screen bubbling are measured from this
    /// slot's player.
    /// </summary>
    public static int LeaderSlot;
    /// <summary>
    /// Where the current room was entered; UpdateLeader measures progress from here.
    /// </summary>
    public static Vector2 EntryPoint;
    /// <summary>
    /// Progress of the longest restart hold, from 0 to 1.
    /// </summary>
    public static float RestartHold;
    /// <summary>
    /// Player that entity updates currently stand in for; its slot's input is pushed for as long as
    /// this is set.
    /// </summary>
    public static Player Context;
    /// <summary>
    /// Level in which context may be switched; null outside the span between the end of FrameStart
    /// and FrameEnd, so entity updates there are left alone.
    /// </summary>
    static Level contextLevel;
    /// <summary>
    /// transitionSeen and transitionWait let FrameStart end a transition even if the level never
    /// reports one as running.
    /// </summary>
    static bool transitionSeen;
    static int transitionWait;
    /// <summary>
    /// Seconds with nobody active, counted by Watchdog's failsafe.
    /// </summary>
    static float orphanTime;

    /// <summary>
    /// Info is keyed weakly, so an entry goes away with its player; slotInfo holds the same objects
    /// by slot for quick access.
    /// </summary>
    static readonly ConditionalWeakTable<Player, PlayerInfo> infos = new();

    public static readonly Player[] Players = new Player[Slots];
    public static readonly PlayerDeadBody[] Bodies = new PlayerDeadBody[Slots];
    static readonly PlayerInfo[] slotInfo = new PlayerInfo[Slots];
    /// <summary>
    /// True when the slot's player actually died (OnDied) rather than leaving the scene some other
    /// way; Watchdog brings the two cases back differently.
    /// </summary>
    static readonly bool[] died = new bool[Slots];
    /// <summary>
    /// Set when a player died right after coming back at the room's start; StartSpot then refuses
    /// that start for the slot.
    /// </summary>
    static readonly bool[] startUnsafe = new bool[Slots];
    /// <summary>
    /// TimeActive at which the slot last came back at the room's start; -1 means no check is
    /// pending.
    /// </summary>
    static readonly float[] startSpawnAt = { -1f, -1f, -1f, -1f };
    static readonly float[] holdTime = new float[Slots];

    /// <summary>
    /// Horizontal offsets SideSpot tries, in order, for each slot; the rows differ so slots placed
    /// beside the same point try different sides first, e.g. slot 2 tries +10 before -10.
    /// </summary>
    static readonly int[][] sideOffsets =
    {
        new[] { -10, 10, -20, 20, -30, 30 },
        new[] { -10, 10, -20, 20, -30, 30 },
        new[] { 10, -10, 20, -20, 30, -30 },
        new[] { -20, 20, -10, 10, 30, -30 },
    };

    /// <summary>
    /// Co-op runs only with the setting enabled and at least one extra controller ready.
    /// </summary>
    public static bool On => LocalCoopModule.Settings is { Enabled: true } && CoopInput.AnyReady;

    /// <summary>
    /// The setting clamped to 2..4, with a missing settings object counting as 4; slots at or above
    /// it are never Wanted.
    /// </summary>
    public static int MaxPlayers => Math.Clamp(LocalCoopModule.Settings?.MaxPlayers ?? Slots, 2, Slots);

    // Any co-op frame at all -- dead, tucked or bubbled players count too.
    public static bool Running
    {
        get
        {
            for (int i = 0; i < Slots; i++)
                if (Players[i] != null)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Null for a null player and for any player never registered by OnFreshLoad or Spawn.
    /// </summary>
    public static PlayerInfo Info(Player player) =>
        player != null && infos.TryGetValue(player, out var info) ? info : null;

    public static bool Alive(Player player, Level level) =>
        player != null && player.Scene == level && !player.Dead;

    public static bool IsActive(Player player, Level level) =>
        Alive(player, level) && Info(player)?.Mode == CoopMode.Active;

    /// <summary>
    /// The same test as IsActive, but it reads the info by slot instead of through the weak table.
    /// </summary>
    public static bool SlotActive(int slot, Level level)
    {
        var player = Players[slot];
        return player != null && player.Scene == level && !player.Dead &&
               slotInfo[slot] is { Mode: CoopMode.Active };
    }

    /// <summary>
    /// A slot whose player died and is not back yet: still registered, not alive in this level, and
    /// marked died.
    /// </summary>
    public static bool SlotDown(int slot, Level level) =>
        Players[slot] != null && !Alive(Players[slot], level) && died[slot];

    // One player to stand in as. The leader if they are around, else whoever is closest.
    public static Player Partner(Player self, Level level)
    {
        // The leader wins only when it is active and is not the asker. Otherwise the nearest
        // active player by squared distance wins; with a null self every candidate scores 0, and
        // since only a strictly smaller distance replaces, the lowest active slot is returned.
        var leader = Players[LeaderSlot];
        if (!ReferenceEquals(leader, self) && SlotActive(LeaderSlot, level))
            return leader;
        Player best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < Slots; i++)
        {
            var candidate = Players[i];
            if (ReferenceEquals(candidate, self) || !SlotActive(i, level))
                continue;
            float d = self != null ? Vector2.DistanceSquared(self.Position, candidate.Position) : 0f;
            if (d < bestDist) { bestDist = d; best = candidate; }
        }
        return best;
    }

    public static bool AnyActive(Level level)
    {
        for (int i = 0; i < Slots; i++)
            if (SlotActive(i, level))
                return true;
        return false;
    }

    public static int SlotOfBody(PlayerDeadBody body)
    {
        for (int i = 0; i < Slots; i++)
            if (ReferenceEquals(Bodies[i], body))
                return i;
        return -1;
    }

    public static bool OwnsBody(PlayerDeadBody body)
    {
        for (int i = 0; i < Slots; i++)
            if (ReferenceEquals(Bodies[i], body))
                return true;
        return false;
    }

    static void Log(string text)
    {
        Logger.Log(LogLevel.Info, nameof(LocalCoop), text);
    }

    static int reported;

    /// <summary>Logs a failure (the first twenty only), then lets the game carry on.</summary>
    public static void Report(string where, Exception e)
    {
        // The counter keeps counting past twenty, so later failures are dropped silently; the
        // CoopInput pop always runs, unwinding one pushed input level.
        if (reported++ < 20)
            Logger.Log(LogLevel.Warn, nameof(LocalCoop), $"Problem in {where}: {e}");
        CoopInput.Pop();
    }

    /// <summary>Moves the player to the front of the tracker's player list, which is where the game
    /// looks for its primary player.</summary>
    public static void SetFirst(Level level, Player player)
    {
        if (player == null || level == null)
            return;
        // Nothing to do when fewer than two players are tracked or the player is already first.
        if (!level.Tracker.Entities.TryGetValue(typeof(Player), out var list) || list.Count < 2 || ReferenceEquals(list[0], player))
            return;
        int index = list.IndexOf(player);
        // Swaps instead of shifting, so the old first player takes the vacated index; IndexOf
        // gives -1 for an untracked player and nothing changes.
        if (index > 0) { list[index] = list[0]; list[0] = player; }
    }

    /// <summary>Who the game treats as primary: the pinned player, else the first active one, else the
    /// first one alive.</summary>
    public static Player DefaultPrimary(Level level)
    {
        if (IsActive(Pinned, level)) return Pinned;
        for (int i = 0; i < Slots; i++)
            if (SlotActive(i, level)) return Players[i];
        for (int i = 0; i < Slots; i++)
            if (Alive(Players[i], level)) return Players[i];
        return null;
    }

    /// <summary>
    /// Spreads BadelineOldsite chasers over active slots by index modulo the active count: with
    /// slots 0, 2 and 3 active and index 4, wanted is 1, so that chaser follows slot 2. AngryOshiro
    /// follows only an active leader. Null means the default primary applies.
    /// </summary>
    static Player PursuitTarget(Level level, Entity entity)
    {
        if (entity is BadelineOldsite oldsite)
        {
            int count = 0;
            for (int i = 0; i < Slots; i++)
                if (SlotActive(i, level)) count++;
            if (count == 0) return null;
            int wanted = oldsite.index % count;
            for (int i = 0; i < Slots; i++)
                if (SlotActive(i, level) && wanted-- == 0) return Players[i];
        }
        else if (entity is AngryOshiro && SlotActive(LeaderSlot, level))
            return Players[LeaderSlot];
        return null;
    }

    static bool Pursuer(Entity entity) => entity is BadelineOldsite || entity is AngryOshiro;

    /// <summary>Each entity updates with the right player as "Player.Current": pursuers split between
    /// the players, owned pickups answer to their owner, and otherwise the nearest active player.</summary>
    public static void BeforeEntityUpdate(Entity entity)
    {
        // A failure clears contextLevel, so no more switches happen until the next FrameStart
        // opens it again.
        try { SetContextFor(entity); }
        catch (Exception e) { contextLevel = null; Report("entity context", e); }
    }

    static void SetContextFor(Entity entity)
    {
        var level = contextLevel;
        if (level == null || entity.Scene != level)
            return;
        // A player's own update must not run under someone else's context, so any pushed context
        // ends before it.
        if (entity is Player)
        {
            EndContext(level);
            return;
        }

        Player target = null;
        // Pinned stops every per-entity choice, leaving the default primary, which is then the
        // pinned player.
        if (Pinned == null && Pursuer(entity))
            target = PursuitTarget(level, entity);
        else if (Pinned == null && (entity.Collider != null || entity is NPC or Lookout) &&
                 entity is not Trigger && !entity.TagCheck(Tags.Global))
        {
            // Refills, boosters and feathers answer to their owner.
            int owner = entity is Refill or Booster or FlyFeather ? Copies.OwnerOf(entity) : -1;

            if (owner >= 0 && SlotActive(owner, level))
                target = Players[owner];
            else
            {
                var center = entity.Center;
                float bestDist = float.MaxValue;
                int active = 0;
                for (int i = 0; i < Slots; i++)
                {
                    if (!SlotActive(i, level))
                        continue;
                    active++;
                    float d = Vector2.DistanceSquared(Players[i].Center, center);
                    if (d < bestDist) { bestDist = d; target = Players[i]; }
                }
                // With fewer than two active players there is nobody to choose between, so the
                // default primary is used.
                if (active < 2) target = null;
            }
        }
        target ??= DefaultPrimary(level);
        // When the target already holds the context the existing push stays, avoiding a pop and
        // push of the same slot.
        if (target == null || target == Context)
            return;

        Context = target;
        SetFirst(level, target);
        // Popping before pushing keeps exactly one input level for the context; a target without
        // info pushes slot 0.
        CoopInput.Pop();
        CoopInput.Push(Info(target)?.Slot ?? 0);
    }

    public static void EndContext(Level level)
    {
        if (Context == null)
            return;
        Context = null;
        CoopInput.Pop();
        // Puts the default primary back in front so code outside entity updates sees it.
        SetFirst(level, DefaultPrimary(level));
    }

    /// <summary>
    /// The player who started something: the updating player, then the context player, each only if
    /// active, else the default primary.
    /// </summary>
    static Player Instigator(Level level)
    {
        if (IsActive(Updating, level)) return Updating;
        if (IsActive(Context, level)) return Context;
        return DefaultPrimary(level);
    }

    // --- starting a map for more than one player ---

    static PlayerSpriteMode SpriteModeFor(Level level) =>
        level.Session.Inventory.Backpack ? PlayerSpriteMode.Madeline : PlayerSpriteMode.MadelineNoBackpack;

    /// <summary>
    /// An 8 by 11 box centred on the point horizontally, with its bottom edge at the point, must
    /// not overlap a Solid.
    /// </summary>
    static bool BodyFits(Level level, Vector2 at) =>
        !level.CollideCheck<Solid>(new Rectangle((int)at.X - 4, (int)at.Y - 11, 8, 11));

    static bool SpotIsFree(Level level, Vector2 at)
    {
        var feet = new Rectangle((int)at.X - 4, (int)at.Y, 8, 1);
        if (!BodyFits(level, at))
            return false;
        // Besides fitting, the 1-pixel strip under the feet must lie on a Solid or JumpThru.
        return level.CollideCheck<Solid>(feet) || level.CollideCheck<JumpThru>(feet);
    }

    static bool SpotTaken(Vector2 spot, int slot)
    {
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            // Another living active slot within 8 horizontally and 12 vertically counts as
            // occupying the spot.
            if (i != slot && player != null && !player.Dead &&
                slotInfo[i] is { Mode: CoopMode.Active } &&
                Math.Abs(player.X - spot.X) < 8f && Math.Abs(player.Y - spot.Y) < 12f)
                return true;
        }
        return false;
    }

    /// <summary>A free bit of floor beside the given point. A spot already occupied by another player is
    /// only returned when no other one fits; failing both, the point itself.</summary>
    static Vector2 SideSpot(Level level, Vector2 at, int slot)
    {
        // Spots within 8 of the level's left or right edge are skipped. Example: slot 1 at x=100
        // tries 90, 110, 80, 120, 70, 130; if 90 has floor but a player stands there it is kept as
        // the shared fallback, and 110 is returned if free.
        var bounds = level.Bounds;
        Vector2? shared = null;
        foreach (int offset in sideOffsets[slot])
        {
            var spot = at + new Vector2(offset, 0f);
            if (spot.X < bounds.Left + 8 || spot.X > bounds.Right - 8 || !SpotIsFree(level, spot))
                continue;
            if (!SpotTaken(spot, slot))
                return spot;
            shared ??= spot;
        }
        return shared ?? at;
    }

    /// <summary>
    /// Slot 0 is never Wanted here, because it is the level's own player.
    /// </summary>
    static bool Wanted(int slot) => slot > 0 && slot < MaxPlayers && CoopInput.Ready(slot);

    /// <summary>Put up to four players into a freshly loaded level. On a respawn the others stand beside
    /// the first player; otherwise, and when joining, they arrive tucked against them.</summary>
    public static void OnFreshLoad(Level level, Player.IntroTypes intro, bool joining = false)
    {
        // Every piece of per-room state is cleared first, because a fresh load replaces all
        // players.
        ReloadPending = false;
        ForceRestart = false;
        BoostUsed = null;
        BoostRider = null;
        Pinned = null;
        TransitionLeader = null;
        CutscenePlayer = null;
        activeCutscene = null;
        activeLookout = null;
        LeaderSlot = 0;
        orphanTime = 0f;
        RestartHold = 0f;
        for (int i = 0; i < Slots; i++)
        {
            Players[i] = null;
            Bodies[i] = null;
            slotInfo[i] = null;
            died[i] = false;
            startUnsafe[i] = false;
            startSpawnAt[i] = -1f;
            holdTime[i] = 0f;
        }
        Contact.Reset();
        Copies.Reset();
        Hazards.Reset();

        // The player the level spawned becomes slot 0; without one nothing else is set up.
        var first = level.Tracker.GetEntity<Player>();
        if (first == null)
            return;
        CoopHud.Ensure(level);
        var info = new PlayerInfo { Slot = 0, Mode = CoopMode.Active };
        infos.AddOrUpdate(first, info);
        Players[0] = first;
        slotInfo[0] = info;
        EntryPoint = first.Position;

        // Respawn and no-intro loads put the others beside slot 0, active and with the same intro;
        // any other intro stacks them tucked on slot 0 for ReleaseAuto to let out later.
        bool respawn = intro is Player.IntroTypes.Respawn or Player.IntroTypes.None;
        int count = 1;
        for (int i = 1; i < Slots; i++)
        {
            if (!Wanted(i))
                continue;
            if (joining)
            {
                Spawn(level, i, first.Position, CoopMode.Tucked, Player.IntroTypes.None);
                // Joining makes ReleaseAuto use FormIn, playing the respawn intro beside the
                // partner, instead of a plain release.
                slotInfo[i].Joining = true;
            }
            else
                Spawn(level, i, respawn ? SideSpot(level, first.Position, i) : first.Position,
                      respawn ? CoopMode.Active : CoopMode.Tucked, respawn ? intro : Player.IntroTypes.None);
            count++;
        }
        // Spawning added players to the tracker, so slot 0 is put back in front.
        SetFirst(level, first);
        Log($"Room {level.Session.Level}: {count} players in ({intro}).");
    }
}
