/*
 * Runs each slot's life cycle and the per-frame co-op rules. Spawn, Remove and Reincarnate create,
 * drop and reuse player objects, while Activate and Deactivate switch a player between a normal
 * colliding body and the Tucked or Bubble modes, where it cannot collide and is hidden or drawn
 * floating. FrameStart runs before the entities: it ends any context, follows cutscene and
 * transition state, syncs joining and leaving players, brings the dead back, releases waiting
 * players, picks the leader and counts the restart hold, and only then opens contextLevel.
 * FrameEnd closes it, moves bubbles along during transitions and otherwise bubbles players left
 * off screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop;

public static partial class Coop
{
    /// <summary>
    /// Every instance field of the player's type and its bases, paired with each field's zero value
    /// or null; rebuilt when the type found at index 0 differs.
    /// </summary>
    static FieldInfo[] bodyFields;
    static object[] bodyDefaults;

    /// <summary>Brings a dead player object back by clearing its fields and running its constructor again.</summary>
    static Player Reincarnate(Player old, Vector2 at, PlayerSpriteMode mode)
    {
        try
        {
            var type = old.GetType();
            var ctor = type.GetConstructor(new[] { typeof(Vector2), typeof(PlayerSpriteMode) });
            if (ctor == null)
                return null;
            if (bodyFields == null || bodyFields.Length == 0 || bodyFields[0].DeclaringType != type)
            {
                var fields = new List<FieldInfo>();
                var defaults = new List<object>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        fields.Add(field);
                        defaults.Add(field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                    }
                bodyFields = fields.ToArray();
                bodyDefaults = defaults.ToArray();
            }
            // Resetting every field before rerunning the constructor on the same object lets it
            // start from a fresh state while keeping the same reference in Players and infos.
            for (int i = 0; i < bodyFields.Length; i++)
                bodyFields[i].SetValue(old, bodyDefaults[i]);
            ctor.Invoke(old, new object[] { at, mode });
            return old;
        }
        catch (Exception e)
        {
            // On failure null is returned and Spawn builds a new player instead.
            Report("bringing a player back", e);
            return null;
        }
    }

    static Player Spawn(Level level, int slot, Vector2 at, CoopMode mode, Player.IntroTypes intro)
    {
        var old = Players[slot];
        Player player = null;
        // Only a player that died and has already left the scene is reused; anything else gets a
        // newly constructed player.
        if (old != null && old.Dead && old.Scene == null && died[slot])
            player = Reincarnate(old, at, SpriteModeFor(level));
        player ??= new Player(at, SpriteModeFor(level));
        player.IntroType = intro;

        var info = new PlayerInfo { Slot = slot, Mode = mode };
        var palette = Palettes.For(slot);
        // Without a palette the player keeps the default hair and sprite colours.
        if (palette != null)
        {
            info.Hair = palette.Hair;
            player.Hair.Color = palette.Hair;
            Palettes.Apply(player.Sprite, slot);
        }
        // AddOrUpdate replaces any info a reused object still carried.
        infos.AddOrUpdate(player, info);
        Players[slot] = player;
        slotInfo[slot] = info;
        Bodies[slot] = null;
        died[slot] = false;
        // Non-active modes start uncollidable, and only bubbles are drawn.
        if (mode != CoopMode.Active)
        {
            player.Collidable = false;
            player.Visible = mode == CoopMode.Bubble;
        }
        level.Add(player);
        // Updating the lists now makes the player tracked this frame, so SetFirst and lookups
        // later in the same frame see it.
        level.Entities.UpdateLists();
        Contact.Ghost(slot);
        Copies.Dirty = true;
        return player;
    }

    /// <summary>
    /// Drops the held item and loses followers before removal, then clears every global that still
    /// points at the player, popping the input level if it held the context.
    /// </summary>
    static void Remove(Level level, int slot)
    {
        var player = Players[slot];
        if (player != null)
        {
            if (player.Scene == level && !player.Dead)
            {
                if (player.Holding != null)
                    player.Drop();
                player.Leader?.LoseFollowers();
                player.Active = false;
                player.RemoveSelf();
            }
            infos.Remove(player);
            if (ReferenceEquals(Pinned, player)) Pinned = null;
            if (ReferenceEquals(CutscenePlayer, player)) CutscenePlayer = null;
            if (ReferenceEquals(TransitionLeader, player)) TransitionLeader = null;
            if (ReferenceEquals(Context, player)) { Context = null; CoopInput.Pop(); }
        }
        var body = Bodies[slot];
        // The body is marked finished and removed only if it is still in this level.
        if (body != null && body.Scene == level)
        {
            body.finished = true;
            body.RemoveSelf();
        }
        Players[slot] = null;
        Bodies[slot] = null;
        slotInfo[slot] = null;
        died[slot] = false;
        holdTime[slot] = 0f;
        Copies.Dirty = true;
    }

    /// <summary>
    /// Slot 0 is never added or removed here. A newcomer only joins outside cutscenes and when the
    /// default primary is active, arriving tucked on that player and marked Joining.
    /// </summary>
    static void SyncRoster(Level level)
    {
        for (int i = 1; i < Slots; i++)
        {
            bool have = Players[i] != null;
            bool want = Wanted(i);
            if (have && !want)
            {
                Remove(level, i);
                Log($"Player {i + 1} left.");
            }
            else if (!have && want && !level.InCutscene)
            {
                var leader = DefaultPrimary(level);
                if (IsActive(leader, level))
                {
                    Spawn(level, i, leader.Position, CoopMode.Tucked, Player.IntroTypes.None);
                    slotInfo[i].Joining = true;
                    Log($"Player {i + 1} joined.");
                }
            }
        }
    }

    /// <summary>Goes back to a single-player session: the first living player stays and is made active
    /// again, everyone else is removed.</summary>
    public static void Shutdown(Level level)
    {
        // Slot 0 is kept if alive, otherwise the lowest living slot; every other slot is removed.
        Player keep = Alive(Players[0], level) ? Players[0] : null;
        for (int i = 0; i < Slots && keep == null; i++)
            if (Alive(Players[i], level))
                keep = Players[i];
        for (int i = 0; i < Slots; i++)
            if (!ReferenceEquals(Players[i], keep))
                Remove(level, i);

        if (keep != null)
        {
            var info = Info(keep);
            if (info is { Mode: not CoopMode.Active })
                Activate(keep, info);
            // Otherwise everything it did to become only a part stays switched off -- collision left the
            // player unable to touch the room at all.
            infos.Remove(keep);
        }

        // The arrays are cleared for the kept slot too, since it no longer belongs to co-op.
        for (int i = 0; i < Slots; i++) { Players[i] = null; Bodies[i] = null; slotInfo[i] = null; }
        Pinned = null;
        TransitionLeader = null;
        CutscenePlayer = null;
        activeCutscene = null;
        Context = null;
        contextLevel = null;
        RestartHold = 0f;
        CoopInput.Pop();
        Copies.RemoveAll();
        Log("Back to one player.");
    }

    /// <summary>Player.CleanUpTriggers on every living player.</summary>
    public static void LeaveTriggers(Level level)
    {
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            if (player == null || player.Scene != level || player.Dead)
                continue;
            try { player.CleanUpTriggers(); }
            catch (Exception e) { Report("leaving triggers", e); }
        }
    }

    /// <summary>Moves a player without the hair trailing across the gap.</summary>
    static void MoveTo(Player player, Vector2 to)
    {
        // PreviousPosition is set to the destination as well, so the last frame's position doesn't
        // span the gap.
        var from = player.Position;
        player.Position = to;
        player.Hair?.MoveHairBy(to - from);
        player.PreviousPosition = to;
    }

    /// <summary>
    /// Leaves the player passive: nothing held, state machine unlocked and in the normal state,
    /// triggers left, at rest and uncollidable, visible only as a bubble. Home is cleared, so only a
    /// caller that sets it afterwards, as BeginLookout does, gives a return spot.
    /// </summary>
    static void Deactivate(Player player, PlayerInfo info, CoopMode mode)
    {
        if (player.Holding != null) player.Drop();
        // The machine is unlocked before the state is set, so the change to the normal state goes
        // through.
        player.StateMachine.Locked = false;
        if (player.StateMachine.State != Player.StNormal) player.StateMachine.State = Player.StNormal;
        if (player.Scene != null) player.CleanUpTriggers();
        player.Speed = Vector2.Zero;
        player.onGround = false;
        player.OnSafeGround = false;
        player.Collidable = false;
        player.Visible = mode == CoopMode.Bubble;
        info.Mode = mode;
        info.ModeTime = 0f;
        info.OffscreenTime = 0f;
        info.ReleaseWait = 0f;
        info.AutoDrop = false;
        info.Home = null;
    }

    /// <summary>
    /// Sub-pixel remainders are cleared and dash and stamina refilled, so a released player starts
    /// exactly where it was moved, with full resources.
    /// </summary>
    static void Activate(Player player, PlayerInfo info)
    {
        info.Mode = CoopMode.Active;
        info.ModeTime = 0f;
        info.OffscreenTime = 0f;
        info.AutoDrop = false;
        player.Collidable = true;
        player.Visible = true;
        player.StateMachine.Locked = false;
        player.StateMachine.State = Player.StNormal;
        player.ZeroRemainderX();
        player.ZeroRemainderY();
        player.RefillDash();
        player.RefillStamina();
        Contact.Ghost(info.Slot);
    }

    /// <summary>Turns a player into a bubble that cannot collide and floats after a partner; their
    /// berries go back home first.</summary>
    public static void EnterBubble(Level level, Player player, PlayerInfo info)
    {
        SendBerriesHome(player);
        Deactivate(player, info, CoopMode.Bubble);

        // The bubble starts inside the camera's view.
        var pos = player.Position;
        // Example: camera at (0,0) and a player at x=-40 give x=12; the bubble always starts
        // inside the camera's view.
        pos.X = MathHelper.Clamp(pos.X, level.Camera.X + 12f, level.Camera.X + 308f);
        pos.Y = MathHelper.Clamp(pos.Y, level.Camera.Y + 20f, level.Camera.Y + 172f);
        MoveTo(player, pos);
        Audio.Play("event:/game/general/cassette_bubblereturn", player.Center);
        Log($"Player {info.Slot + 1} bubbled.");
    }

    /// <summary>In control and in one of the ordinary movement states.</summary>
    static bool CanStandIn(Player lead) =>
        lead.InControl && lead.StateMachine.State is Player.StNormal or Player.StClimb or Player.StDash or Player.StSwim;

    /// <summary>Whether the player rests on safe ground that no blocker has claimed.</summary>
    static bool StandsOnSafeGround(Level level, Player p)
    {
        // A rising player is not resting on anything.
        if (p.Speed.Y < 0f)
            return false;

        // Looks one pixel below: a Solid first, else a JumpThru the player isn't already inside;
        // the platform must be flagged Safe.
        Platform below = p.CollideFirst<Solid>(p.Position + Vector2.UnitY);
        below ??= p.CollideFirstOutside<JumpThru>(p.Position + Vector2.UnitY);
        if (below == null || !below.Safe)
            return false;

        foreach (SafeGroundBlocker blocker in level.Tracker.GetComponents<SafeGroundBlocker>())
            if (blocker.Check(p))
                return false;

        return true;
    }

    /// <summary>An active player in control on safe ground, preferring the leader.</summary>
    static Player SafePartner(Level level)
    {
        Player fallback = null;
        for (int i = 0; i < Slots; i++)
        {
            var p = Players[i];
            if (!SlotActive(i, level) || !p.onGround || !p.OnSafeGround || !CanStandIn(p))
                continue;
            if (i == LeaderSlot)
                return p;
            fallback ??= p;
        }
        return fallback;
    }

    static void Release(Level level, Player player, PlayerInfo info, Player lead, bool onGround)
    {
        // On the ground the player lands beside the lead via SideSpot, in the air exactly on them;
        // speed, facing and ducking are copied so both carry on together, and jump grace is zeroed
        // so none carries over from before.
        MoveTo(player, onGround ? SideSpot(level, lead.Position, info.Slot) : lead.Position);
        Activate(player, info);
        player.Speed = lead.Speed;
        player.Facing = lead.Facing;
        player.Ducking = lead.Ducking;
        player.jumpGraceTimer = 0f;
        level.Displacement.AddBurst(player.Center, 0.25f, 4f, 24f, 0.3f);
        Log($"Player {info.Slot + 1} rejoined.");
    }

    /// <summary>A joining player appears beside the leader and plays the respawn intro.</summary>
    static void FormIn(Level level, Player player, PlayerInfo info, Player lead)
    {
        info.Joining = false;
        MoveTo(player, SideSpot(level, lead.Position, info.Slot));
        Activate(player, info);
        player.Speed = Vector2.Zero;
        player.Facing = lead.Facing;
        // Marked as just respawned and put in the respawn intro state, so the newcomer appears the
        // way a respawn does.
        player.JustRespawned = true;
        player.StateMachine.State = Player.StIntroRespawn;
        Log($"Player {info.Slot + 1} formed beside player {(Info(lead)?.Slot ?? 0) + 1}.");
    }

    public static bool TryPop(Level level, Player player, PlayerInfo info, Player partner)
    {
        // The rounded current spot wins if it lies in the level and hits no Solid, else the
        // partner's spot; Collidable is on only for these checks, so a player who finds no spot
        // stays uncollidable.
        var at = new Vector2((float)Math.Round(player.X), (float)Math.Round(player.Y));
        Vector2? spot = null;
        player.Collidable = true;
        if (level.IsInBounds(at) && !player.CollideCheck<Solid>(at))
            spot = at;
        else if (partner != null && !player.CollideCheck<Solid>(partner.Position))
            spot = partner.Position;
        player.Collidable = false;
        if (!spot.HasValue)
            return false; // nowhere to step out onto yet

        MoveTo(player, spot.Value);
        Activate(player, info);
        // Pops upward at 90 with a stretched sprite, then plays the sound and a displacement
        // burst.
        player.Speed = new Vector2(0f, -90f);
        player.Sprite.Scale = new Vector2(0.7f, 1.3f);
        Audio.Play("event:/game/general/diamond_touch", player.Center);
        level.Displacement.AddBurst(player.Center, 0.3f, 6f, 36f, 0.4f);
        Log($"Player {info.Slot + 1} popped out.");
        return true;
    }

    /// <summary>An active player in control bubbles themselves with their bubble button, as long as a
    /// partner is around to follow.</summary>
    public static bool TrySelfBubble(Level level, Player player, PlayerInfo info)
    {
        // Needs a partner, because a bubble with nobody to follow would just hang in place.
        if (!player.InControl || level.InCutscene || level.Transitioning || Partner(player, level) == null)
            return false;
        if (!CoopInput.BubblePressed(info.Slot))
            return false;
        EnterBubble(level, player, info);
        return true;
    }

    public static bool CanPop(Level level, Player player, PlayerInfo info)
    {
        var partner = Partner(player, level);
        return partner != null && info.ModeTime >= BubblePopDelay &&
               !level.InCutscene && !level.Transitioning && CanStandIn(partner);
    }

    static void Follow(Level level, Player player, PlayerInfo info, Player partner)
    {
        // Each slot hovers at its own offset, mirrored by the partner's facing: with Facing at 1,
        // slot 1 aims at (-18,-20) from the partner and slot 2 at (18,-22), while slot 3 sits 36
        // above. A sine bob of up to 2 is added and the target kept inside the camera.
        float side = -18f * (int)partner.Facing;
        var offset = info.Slot switch { 1 => new Vector2(side, -20f), 2 => new Vector2(-side, -22f), 3 => new Vector2(0f, -36f), _ => new Vector2(side * 0.3f, -36f) };
        var target = partner.Position + offset;
        target.Y += (float)Math.Sin(level.TimeActive * 3f + info.Slot) * 2f;
        target.X = MathHelper.Clamp(target.X, level.Camera.X + 16f, level.Camera.X + 304f);
        target.Y = MathHelper.Clamp(target.Y, level.Camera.Y + 24f, level.Camera.Y + 172f);
        // Frame-rate independent easing: at 1/60 s, t = 1 - 0.003^(1/60) ≈ 0.092, and after one
        // second about 99.7% of the gap is closed.
        float t = 1f - (float)Math.Pow(0.003f, Engine.DeltaTime);
        MoveTo(player, Vector2.Lerp(player.Position, target, t));
    }

    public static void UpdateInactive(Level level, Player player, PlayerInfo info)
    {
        // Tucked players only age here; ReleaseAuto decides when they come out.
        info.ModeTime += Engine.DeltaTime;
        if (info.Mode != CoopMode.Bubble)
            return;

        var partner = Partner(player, level);
        if (partner == null)
            return; // nobody left standing to hold the room - this player comes back on their own

        Follow(level, player, info, partner);

        if (!CanPop(level, player, info))
            return;

        // The bubble's slot input is pushed so Input.Jump and Input.Dash read that player's
        // buttons; the buffers are consumed so the press does not also act as a jump or dash, and
        // the pop in finally runs only if the push succeeded.
        bool pushed = CoopInput.Push(info.Slot);
        bool pressed;
        try
        {
            pressed = Input.Jump.Pressed || Input.Dash.Pressed;
            if (pressed) { Input.Jump.ConsumeBuffer(); Input.Dash.ConsumeBuffer(); }
        }
        finally { if (pushed) CoopInput.Pop(); }
        if (pressed)
            TryPop(level, player, info, partner);
    }

    public static Color ColourOfSlot(int slot)
    {
        var palette = Palettes.For(slot);
        if (palette == null)
            return Player.NormalHairColor;
        return palette.Hair;
    }

    /// <summary>The colour a player is drawn in.</summary>
    public static Color ColourOf(Player player, PlayerInfo info)
    {
        if (info == null)
            return Player.NormalHairColor;
        return ColourOfSlot(info.Slot);
    }

    /// <summary>The bubble drawn around a bubbled player.</summary>
    public static void RenderBubble(Player player, PlayerInfo info)
    {
        var center = player.Center;
        var colour = ColourOf(player, info);
        // Two rings of radius 11 and 12, each wobbling by up to 0.6, plus two white highlight
        // points at the upper left.
        float wobble = (float)Math.Sin(player.Scene.TimeActive * 5f + info.Slot);
        Draw.Circle(center, 11f + wobble * 0.6f, Color.White * 0.9f, 4);
        Draw.Circle(center, 12f + wobble * 0.6f, colour * 0.9f, 4);
        Draw.Point(center + new Vector2(-5f, -6f), Color.White);
        Draw.Point(center + new Vector2(-6f, -5f), Color.White);
    }

    public static void FrameStart(Level level)
    {
        // Cleared so the first player update of this frame may move the camera.
        cameraMoved = false;
        CoopInput.FrameUpdate();
        CoopInput.PauseGuard(level);
        // Any leftover context is dropped, and switching stays off until contextLevel is set at
        // the very end.
        EndContext(level);
        contextLevel = null;
        if (level.Paused)
            return;

        // A cutscene without a stage holder gets one; once held, CheckStar may hand the stage to
        // the cutscene's own player.
        if (level.InCutscene)
        {
            if (CutscenePlayer == null)
                BeginCutscene(level);
            else
                CheckStar(level);
        }
        else if (CutscenePlayer != null && !Staged(level))
        {
            CutscenePlayer = null;
            activeCutscene = null;
            activeLookout = null;
            // The stage is released, but a transition still in progress keeps its leader pinned.
            if (TransitionLeader == null)
                Pinned = null;
        }

        if (TransitionLeader != null)
        {
            transitionSeen |= level.Transitioning;
            // Ends once the level has been seen transitioning and then stopped, or, if it never
            // started, on the fourth frame when transitionWait reaches 4.
            if (!level.Transitioning && (transitionSeen || ++transitionWait > 3))
                EndTransition(level);
        }

        if (Copies.Dirty)
            Copies.Sync(level);

        // Roster, release, leader and restart logic pause during transitions, where bubbles only
        // ride along.
        if (!level.Transitioning)
        {
            SyncRoster(level);
            Watchdog(level);
            ReleaseAuto(level);
            UpdateLeader(level);
            UpdateRestartHold(level);
        }
        // Put back the default primary, since the steps above may have spawned or switched
        // players.
        SetFirst(level, DefaultPrimary(level));
        contextLevel = level;
    }

    /// <summary>The room's start, beside it for the other slots, if it is on screen and fits a body.</summary>
    static Vector2? StartSpot(Level level, int slot)
    {
        // Slot 0 stands exactly at the start and the others beside it; example: with the camera at
        // (0,0), a spot at x=315 is rejected, being past 312.
        if (startUnsafe[slot])
            return null;
        var start = level.Session.RespawnPoint ?? level.DefaultSpawnPoint;
        if (!level.IsInBounds(start))
            return null;
        var spot = slot == 0 ? start : SideSpot(level, start, slot);
        var camera = level.Camera.Position;
        if (spot.X < camera.X + 8f || spot.X > camera.X + 312f || spot.Y < camera.Y + 16f || spot.Y > camera.Y + 180f)
            return null;
        if (!BodyFits(level, spot))
            return null;
        return spot;
    }

    /// <summary>Brings back players who are gone, and frees a hidden player when nobody is active.</summary>
    static void Watchdog(Level level)
    {
        // No returns while a reload is pending or the level is complete.
        if (ReloadPending || level.Completed)
            return;

        bool bodyShowing = false;
        for (int i = 0; i < Slots; i++)
        {
            if (Players[i] == null || Alive(Players[i], level))
                continue;
            var body = Bodies[i];
            // A slot waits while its death body is still in the level; bodyShowing also holds back
            // the failsafe.
            if (body != null && body.Scene == level)
            {
                bodyShowing = true;
                continue;
            }
            // A player that vanished without dying comes back tucked at a partner, for ReleaseAuto
            // to let out.
            if (!died[i])
            {
                var partner = Partner(Players[i], level);
                if (partner != null)
                {
                    Spawn(level, i, partner.Position, CoopMode.Tucked, Player.IntroTypes.None);
                    Log($"Player {i + 1} is back beside a partner.");
                }
            }
            else if (!Staged(level) && AnyActive(level))
            {
                var spot = StartSpot(level, i);
                if (spot.HasValue)
                {
                    Spawn(level, i, spot.Value, CoopMode.Active, Player.IntroTypes.Respawn);
                    startSpawnAt[i] = level.TimeActive;
                    Log($"Player {i + 1} is back at the room's start.");
                }
                else
                {
                    var safe = SafePartner(level);
                    if (safe != null)
                    {
                        var back = Spawn(level, i, safe.Position + new Vector2(0f, -18f), CoopMode.Bubble, Player.IntroTypes.None);
                        Audio.Play("event:/game/general/cassette_bubblereturn", back.Center);
                        Log($"Player {i + 1} is back in a bubble.");
                    }
                }
            }
        }

        // After more than 1.5 seconds with nobody active, no body on show and no cutscene, the
        // lowest living non-active player is activated where it floats, and the timer restarts.
        if (!AnyActive(level) && !bodyShowing && !level.InCutscene)
        {
            orphanTime += Engine.DeltaTime;
            if (orphanTime > 1.5f)
            {
                for (int i = 0; i < Slots; i++)
                {
                    var player = Players[i];
                    var info = Info(player);
                    if (Alive(player, level) && info != null && info.Mode != CoopMode.Active)
                    {
                        MoveTo(player, new Vector2((float)Math.Round(player.X), (float)Math.Round(player.Y)));
                        Activate(player, info);
                        Log($"Player {i + 1} released by the failsafe.");
                        break;
                    }
                }
                orphanTime = 0f;
            }
        }
        else
            orphanTime = 0f;
    }

    /// <summary>Tucked players and auto-dropping bubbles come out once a partner stands somewhere safe;
    /// a tucked player kept waiting too long becomes a bubble instead.</summary>
    static void ReleaseAuto(Level level)
    {
        // Waiting players stay put while the stage is held or the level is complete.
        if (Staged(level) || level.Completed)
            return;

        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            var info = Info(player);
            if (!Alive(player, level) || info == null)
                continue;
            if (!(info.Mode == CoopMode.Tucked || info.Mode == CoopMode.Bubble && info.AutoDrop))
                continue;

            // A tucked player with a Home, set by BeginLookout, goes back there if no Solid is in
            // the way; Home is cleared either way, so this is tried only once.
            if (info.Mode == CoopMode.Tucked && info.Home.HasValue)
            {
                var home = info.Home.Value;
                info.Home = null;
                player.Collidable = true;
                bool free = !player.CollideCheck<Solid>(home);
                player.Collidable = false;
                if (free)
                {
                    MoveTo(player, home);
                    Activate(player, info);
                    Log($"Player {i + 1} is back where they stood.");
                    continue;
                }
            }

            var partner = Partner(player, level);
            if (partner == null || !partner.InControl)
                continue;

            if (partner.onGround && partner.OnSafeGround && StandsOnSafeGround(level, partner) && CanStandIn(partner))
            {
                player.Collidable = true;
                bool blocked = player.CollideCheck<Solid>(partner.Position);
                player.Collidable = false;
                if (!blocked)
                {
                    if (info.Joining && info.Mode == CoopMode.Tucked)
                    {
                        FormIn(level, player, info, partner);
                        continue;
                    }
                    info.Joining = false;
                    Release(level, player, info, partner, true);
                    continue;
                }
            }

            // Only tucked players are timed; one waiting longer than TuckedBubbleDelay becomes an
            // auto-dropping bubble 18 above the partner, which this loop then keeps trying to
            // drop.
            if (info.Mode == CoopMode.Tucked)
            {
                info.ReleaseWait += Engine.DeltaTime;
                if (info.ReleaseWait > TuckedBubbleDelay)
                {
                    MoveTo(player, partner.Position + new Vector2(0f, -18f));
                    info.Joining = false;
                    info.Mode = CoopMode.Bubble;
                    info.ModeTime = 0f;
                    info.AutoDrop = true;
                    player.Visible = true;
                    Audio.Play("event:/game/general/cassette_bubblereturn", player.Center);
                    Log($"Player {i + 1} waits in a bubble.");
                }
            }
        }
    }

    /// <summary>The leader is the active player furthest from where the room was entered; a challenger
    /// has to be clearly further to take over.</summary>
    static void UpdateLeader(Level level)
    {
        // A challenger must be more than 16 further from EntryPoint. Example: leader at 100,
        // others at 110 and 120: only 120 beats 116, so that slot leads. With no active leader the
        // bar is -1, so the furthest active slot wins; with nobody active LeaderSlot stays.
        float current = SlotActive(LeaderSlot, level) ? Vector2.Distance(Players[LeaderSlot].Position, EntryPoint) : -1f;
        int best = LeaderSlot;
        float bestDist = current < 0f ? -1f : current + 16f;
        for (int i = 0; i < Slots; i++)
        {
            if (i == LeaderSlot || !SlotActive(i, level))
                continue;
            float d = Vector2.Distance(Players[i].Position, EntryPoint);
            if (d > bestDist)
            {
                bestDist = d;
                best = i;
            }
        }
        LeaderSlot = best;
    }

    static void UpdateRestartHold(Level level)
    {
        // Any break in these conditions resets every slot's hold. Only a filled slot is required,
        // so bubbled or dead players may hold too.
        bool allowed = !Staged(level) && !level.Completed && level.CanRetry && level.RetryPlayerCorpse == null &&
                       !ReloadPending && AnyActive(level);
        float longest = 0f;
        for (int i = 0; i < Slots; i++)
        {
            if (allowed && Players[i] != null && CoopInput.BubbleHeld(i))
                holdTime[i] += Engine.RawDeltaTime;
            else
                holdTime[i] = 0f;
            longest = Math.Max(longest, holdTime[i]);
        }
        RestartHold = Math.Min(1f, longest / RestartHoldTime);
        if (longest >= RestartHoldTime)
        {
            for (int i = 0; i < Slots; i++)
                holdTime[i] = 0f;
            RestartHold = 0f;
            RestartRoom(level);
        }
    }

    public static void RestartRoom(Level level)
    {
        // The lowest active player is killed as the retry corpse; with nobody active nothing
        // happens.
        Player victim = null;
        for (int i = 0; i < Slots && victim == null; i++)
            if (SlotActive(i, level))
                victim = Players[i];
        if (victim == null)
            return;

        // Time rate, distortion and cutscene flags are reset first so the restart runs at normal
        // speed.
        Engine.TimeRate = 1f;
        Distort.GameRate = 1f;
        Distort.Anxiety = 0f;
        level.InCutscene = level.SkippingCutscene = false;
        // Setting RetryPlayerCorpse to this body makes RestartsRoom true for it and blocks further
        // restart holds.
        level.RetryPlayerCorpse = victim.Die(Vector2.Zero, true, true);
        level.Entities.UpdateLists();
        foreach (LevelEndingHook hook in level.Tracker.GetComponents<LevelEndingHook>())
            hook.OnEnd?.Invoke();
        Log("Room restarted by a held button.");
    }

    public static void FrameEnd(Level level)
    {
        // Closes the context window opened at the end of FrameStart.
        EndContext(level);
        contextLevel = null;
        if (level.Paused)
            return;

        Hazards.Update(level);
        if (level.Transitioning)
        {
            RideAlong(level);
            return;
        }
        if (Staged(level) || level.Frozen || level.Completed || level.RetryPlayerCorpse != null)
            return;

        Copies.Update(level);
        if (LocalCoopModule.Settings.PlayerInteraction)
            Contact.Update(level);

        // Off-screen checks are taken against the leader's camera, so they need an active leader.
        if (!SlotActive(LeaderSlot, level))
            return;

        var camera = level.Camera.Position;
        for (int i = 0; i < Slots; i++)
        {
            if (i == LeaderSlot || !SlotActive(i, level))
                continue;
            var player = Players[i];
            var info = slotInfo[i];
            var center = player.Center;
            // The margins are uneven: 8 past the left edge, up to X+328 on the right, 56 above and
            // up to Y+192 below.
            bool onScreen = !(center.X < camera.X - 8f || center.X > camera.X + 328f ||
                              center.Y < camera.Y - 56f || center.Y > camera.Y + 192f);
            // Players on screen, or not in control, have their off-screen time reset.
            if (onScreen || !player.InControl)
                info.OffscreenTime = 0f;
            else
            {
                info.OffscreenTime += Engine.DeltaTime;
                if (info.OffscreenTime >= OffscreenBubbleDelay)
                    EnterBubble(level, player, info);
            }
        }
    }

    /// <summary>One player leads the room change; everyone else active rides along in a bubble.</summary>
    public static bool BeginTransition(Level level)
    {
        // Returns false only while a transition is already led; with no instigator it returns true
        // without changing anything.
        if (TransitionLeader != null)
            return false;
        var leader = Instigator(level);
        if (leader == null)
            return true;

        TransitionLeader = leader;
        Pinned = leader;
        transitionSeen = false;
        transitionWait = 0;
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            if (!ReferenceEquals(player, leader) && SlotActive(i, level))
            {
                Deactivate(player, slotInfo[i], CoopMode.Bubble);
                // AutoDrop lets EndTransition or ReleaseAuto drop them beside the leader after the
                // room change.
                slotInfo[i].AutoDrop = true;
            }
        }
        SetFirst(level, leader);
        return true;
    }

    static void RideAlong(Level level)
    {
        var leader = TransitionLeader;
        // Bubbles only follow a living leader; otherwise they stay where they are.
        if (!Alive(leader, level))
            return;
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            var info = slotInfo[i];
            if (!ReferenceEquals(player, leader) && info != null && Alive(player, level) && info.Mode == CoopMode.Bubble)
                Follow(level, player, info, leader);
        }
    }

    static void EndTransition(Level level)
    {
        var leader = TransitionLeader;
        TransitionLeader = null;
        // The leader stays pinned if it also holds a cutscene.
        if (CutscenePlayer == null)
            Pinned = null;
        for (int i = 0; i < Slots; i++)
        {
            // The room changed, so start-spot history from the old room no longer applies.
            startUnsafe[i] = false;
            startSpawnAt[i] = -1f;
        }
        if (!Alive(leader, level))
            return;

        EntryPoint = leader.Position;
        LeaderSlot = Info(leader)?.Slot ?? 0;
        bool landed = CanStandIn(leader) && StandsOnSafeGround(level, leader);
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            var info = slotInfo[i];
            if (ReferenceEquals(player, leader) || info == null || !Alive(player, level) || info.Mode != CoopMode.Bubble)
                continue;
            info.ModeTime = 0f;
            if (landed && info.AutoDrop)
            {
                player.Collidable = true;
                bool blocked = player.CollideCheck<Solid>(leader.Position);
                player.Collidable = false;
                if (!blocked)
                    Release(level, player, info, leader, true);
            }
        }
    }
}
