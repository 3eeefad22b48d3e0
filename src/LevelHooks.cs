/*
 * Hooks level loading, frame updates, transitions, cutscenes, a chaser, lookouts and input
 * bindings, and patches the entity update loop, so that Coop is told about each frame, room load
 * and cutscene, and input can come from several pads. Level.Update brackets the game's frame with
 * Coop.FrameStart and Coop.FrameEnd, and starts coop late once a controllable player exists. The
 * binding hooks query one pad when CoopInput.Solo asks for it, and otherwise let a shared binding
 * answer for any claimed pad. The module class at the end loads both hook sets and connects input
 * setup and teardown.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;

namespace Celeste.Mod.LocalCoop;

/// <summary>
/// The level itself: loading, updating, transitions, cutscenes, and input.
/// </summary>
public static class LevelHooks {
    public static void Load() {
        On.Celeste.Level.LoadLevel += OnLoadLevel;
        On.Celeste.Level.Update += OnUpdate;
        On.Celeste.Level.NextLevel += OnNextLevel;
        On.Celeste.Level.UnloadLevel += OnUnloadLevel;
        On.Celeste.Level.StartCutscene += OnStartCutscene;
        On.Celeste.CutsceneEntity.ctor += OnCutsceneCtor;
        On.Celeste.CutsceneEntity.Start += OnCutsceneStart;

        On.Celeste.Lookout.Interact += OnLookoutInteract;
        On.Celeste.BadelineOldsite.Update += OnChaserUpdate;

        // An IL hook: it rewrites EntityList.Update's body instead of wrapping the call.
        IL.Monocle.EntityList.Update += PatchEntityListUpdate;

        On.Monocle.Binding.Check += OnBindingCheck;
        On.Monocle.Binding.Pressed += OnBindingPressed;
        On.Monocle.Binding.Released += OnBindingReleased;
    }

    public static void Unload() {
        On.Celeste.Level.LoadLevel -= OnLoadLevel;
        On.Celeste.Level.Update -= OnUpdate;
        On.Celeste.Level.NextLevel -= OnNextLevel;
        On.Celeste.Level.UnloadLevel -= OnUnloadLevel;
        On.Celeste.Level.StartCutscene -= OnStartCutscene;
        On.Celeste.CutsceneEntity.ctor -= OnCutsceneCtor;
        On.Celeste.CutsceneEntity.Start -= OnCutsceneStart;

        On.Celeste.Lookout.Interact -= OnLookoutInteract;
        On.Celeste.BadelineOldsite.Update -= OnChaserUpdate;

        IL.Monocle.EntityList.Update -= PatchEntityListUpdate;

        On.Monocle.Binding.Check -= OnBindingCheck;
        On.Monocle.Binding.Pressed -= OnBindingPressed;
        On.Monocle.Binding.Released -= OnBindingReleased;
    }

    /// <summary>
    /// Lets every entity be announced to the mod right before it updates.
    /// </summary>
    private static void PatchEntityListUpdate(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        // Inserted just before the call to _PreUpdate: Dup copies the entity already on the stack
        // for that call, the delegate consumes the copy, and the original call still gets its own.
        if (cursor.TryGotoNext(i => i.MatchCallOrCallvirt<Entity>("_PreUpdate"))) {
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Dup);
            cursor.EmitDelegate<Action<Entity>>(Coop.BeforeEntityUpdate);
            return;
        }

        // With no match, the loop runs unpatched and only this warning is logged.
        Logger.Log(LogLevel.Warn, "LocalCoop", "Could not patch the entity update loop; objects will only react to player 1.");
    }

    // === input ====================================================================

    private static bool OnBindingCheck(On.Monocle.Binding.orig_Check orig, Binding self, int gamepadIndex, float threshold) {
        // In solo mode only pad solo is queried, with no fallback to other pads.
        if (CoopInput.Solo(self, gamepadIndex, out int solo))
            return orig.Invoke(self, solo, threshold);

        // The requested pad answers first; other pads are tried only when it says no.
        if (orig.Invoke(self, gamepadIndex, threshold))
            return true;

        // For a shared binding, slots 1 to 3 are checked on their own pads, skipping slots with no
        // pad (negative) and the pad already asked. Example: asking pad 0 when slots 1 and 2 own
        // pads 1 and 3 also queries pads 1 and 3.
        if (CoopInput.Shares(self, gamepadIndex))
            for (int slot = 1; slot < Coop.Slots; slot++) {
                int owner = CoopInput.PadOf(slot);
                if (owner >= 0 && owner != gamepadIndex && orig.Invoke(self, owner, threshold))
                    return true;
            }

        return false;
    }

    private static bool OnBindingPressed(On.Monocle.Binding.orig_Pressed orig, Binding self, int gamepadIndex, float threshold) {
        // Same order as OnBindingCheck: solo pad, then the asked pad, then the other slots' pads.
        if (CoopInput.Solo(self, gamepadIndex, out int solo))
            return orig.Invoke(self, solo, threshold);

        if (orig.Invoke(self, gamepadIndex, threshold))
            return true;

        if (CoopInput.Shares(self, gamepadIndex))
            for (int slot = 1; slot < Coop.Slots; slot++) {
                int owner = CoopInput.PadOf(slot);
                if (owner >= 0 && owner != gamepadIndex && orig.Invoke(self, owner, threshold))
                    return true;
            }

        return false;
    }

    private static bool OnBindingReleased(On.Monocle.Binding.orig_Released orig, Binding self, int gamepadIndex, float threshold) {
        // Same order as OnBindingCheck, applied to releases.
        if (CoopInput.Solo(self, gamepadIndex, out int solo))
            return orig.Invoke(self, solo, threshold);

        if (orig.Invoke(self, gamepadIndex, threshold))
            return true;

        if (CoopInput.Shares(self, gamepadIndex))
            for (int slot = 1; slot < Coop.Slots; slot++) {
                int owner = CoopInput.PadOf(slot);
                if (owner >= 0 && owner != gamepadIndex && orig.Invoke(self, owner, threshold))
                    return true;
            }

        return false;
    }

    // === level lifecycle ==========================================================

    private static void OnLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader) {
        orig.Invoke(self, playerIntro, isFromLoader);

        // Runs after the original, once the new room is loaded: the context ends, CoopInput is
        // popped and ticked, and Copies is marked dirty.
        Coop.EndContext(self);
        CoopInput.Pop();
        CoopInput.Tick();
        Copies.Dirty = true;

        // Room transitions go through OnNextLevel, so only other kinds of load count as fresh;
        // false here sets this start apart from the late start in OnUpdate, which passes true.
        if (Coop.On && playerIntro != Player.IntroTypes.Transition)
            Coop.OnFreshLoad(self, playerIntro, false);
    }

    private static void OnUpdate(On.Celeste.Level.orig_Update orig, Level self) {
        // Ticked every frame, even with coop off.
        CoopInput.Tick();

        if (!Coop.On) {
            // Switching coop off mid-level shuts it down once, on the first frame where Running is
            // still true.
            if (Coop.Running)
                Coop.Shutdown(self);
            orig.Invoke(self);
            return;
        }

        if (Coop.Players[0] == null) {
            Player live = self.Tracker.GetEntity<Player>();
            // With no player one yet, coop starts only for a live, in-control player outside
            // transitions, cutscenes and pause.
            if (live != null && !live.Dead && live.InControl && !self.Transitioning && !self.InCutscene && !self.Paused)
                Coop.OnFreshLoad(self, Player.IntroTypes.None, true);

            // Still no player one after the attempt, so this frame runs without coop.
            if (Coop.Players[0] == null) {
                orig.Invoke(self);
                return;
            }
        }

        try {
            // Errors are reported and swallowed, so a coop failure never stops the game's own
            // update.
            Coop.FrameStart(self);
        }
        catch (Exception e) {
            Coop.Report("frame start", e);
        }

        orig.Invoke(self);

        // Skipped when the original update changed scenes, so FrameEnd only sees a level that is
        // still current.
        if (Engine.Scene == self)
            try {
                Coop.FrameEnd(self);
            }
            catch (Exception e) {
                Coop.Report("frame end", e);
            }
    }

    private static void OnNextLevel(On.Celeste.Level.orig_NextLevel orig, Level self, Vector2 at, Vector2 dir) {
        // A false result from BeginTransition cancels the room change entirely.
        if (Coop.On && Coop.Players[0] != null && !Coop.BeginTransition(self))
            return;

        orig.Invoke(self, at, dir);
    }

    private static void OnUnloadLevel(On.Celeste.Level.orig_UnloadLevel orig, Level self) {
        // Runs before the original, while the room's entities still exist.
        Coop.LeaveTriggers(self);
        orig.Invoke(self);
    }

    private static void OnStartCutscene(On.Celeste.Level.orig_StartCutscene orig, Level self, Action<Level> onSkip, bool fadeInOnSkip, bool endingChapterAfterCutscene, bool resetZoomOnSkip) {
        // BeginCutscene runs before the original starts the cutscene.
        if (Coop.On && Coop.Players[0] != null)
            Coop.BeginCutscene(self);

        orig.Invoke(self, onSkip, fadeInOnSkip, endingChapterAfterCutscene, resetZoomOnSkip);
    }

    private static void OnCutsceneCtor(On.Celeste.CutsceneEntity.orig_ctor orig, CutsceneEntity self, bool fadeInOnSkip, bool endingChapterAfter) {
        orig.Invoke(self, fadeInOnSkip, endingChapterAfter);

        if (Coop.On && Coop.Players[0] != null)
            Coop.NoteCutsceneMaker(self);
    }

    private static void OnCutsceneStart(On.Celeste.CutsceneEntity.orig_Start orig, CutsceneEntity self) {
        // Saved and restored in finally, so nested starts each see their own entity and the field
        // returns to its earlier value even when the original throws.
        CutsceneEntity prev = Coop.StartingCutscene;
        Coop.StartingCutscene = self;
        try {
            orig.Invoke(self);
        }
        finally {
            Coop.StartingCutscene = prev;
        }
    }

    // === the live chaser ======================================================

    private static readonly ConditionalWeakTable<BadelineOldsite, ChaserMemory> chaserMemory = new ConditionalWeakTable<BadelineOldsite, ChaserMemory>();

    /// <summary>
    /// Per-chaser state kept in a ConditionalWeakTable, so an entry goes away with its chaser and
    /// needs no cleanup.
    /// </summary>
    private class ChaserMemory {
        /// <summary>
        /// Position at the first hooked update, later used as the reset point.
        /// </summary>
        public Vector2 Start;
        /// <summary>
        /// Seconds since the chased player died, or negative while not counting.
        /// </summary>
        public float DeadFor = -1f;
    }

    /// <summary>
    /// When the chased player dies, the chaser is reset to where it began and
    /// starts its chase again.
    /// </summary>
    private static void OnChaserUpdate(On.Celeste.BadelineOldsite.orig_Update orig, BadelineOldsite self) {
        if (!Coop.On || !Coop.Running || !(self.Scene is Level level)) {
            orig.Invoke(self);
            return;
        }

        // Recorded the first time this chaser updates while coop is running.
        if (!chaserMemory.TryGetValue(self, out ChaserMemory memory))
            chaserMemory.Add(self, memory = new ChaserMemory { Start = self.Position });

        Player target = self.player;

        if (target != null) {
            // Death or removal of the target makes the chaser non-colliding at once; the timer
            // starts only if it is not already counting.
            if (target.Dead || target.Scene == null) {
                self.Collidable = false;
                if (memory.DeadFor < 0f)
                    memory.DeadFor = 0f;
            }
        }

        if (memory.DeadFor >= 0f) {
            memory.DeadFor += Engine.DeltaTime;

            // After 0.8 seconds (48 frames at 60 a second) the chaser is hidden, made
            // non-colliding, moved back to Start, given no target, and handed a new chase
            // coroutine.
            if (memory.DeadFor > 0.8f) {
                memory.DeadFor = -1f;
                ResetChaserTracks(self);
                self.following = false;
                self.Collidable = false;
                self.Hovering = true;
                self.Visible = false;
                self.Position = memory.Start;
                self.Depth = -1;
                self.Sprite.X = 0f;
                self.Sprite.Play("fallSlow", true);

                if (self.occlude != null) {
                    self.Remove(self.occlude);
                    self.occlude = null;
                }

                // Cleared so the death check above stops firing until a new target is set.
                self.player = null;
                self.Add(new Coroutine(self.StartChasingRoutine(level)));
            }
        }

        // The original update still runs every frame, including the frame of the reset.
        orig.Invoke(self);
    }

    /// <summary>
    /// Removes the chaser's running coroutines and tweens.
    /// </summary>
    private static void ResetChaserTracks(BadelineOldsite self) {
        // Iterates over a copy because Remove changes Components during the loop.
        foreach (Component component in new System.Collections.Generic.List<Component>(self.Components))
            if (component is Coroutine || component is Tween)
                self.Remove(component);
    }

    // === lookouts =============================================================

    private static void OnLookoutInteract(On.Celeste.Lookout.orig_Interact orig, Lookout self, Player player) {
        orig.Invoke(self, player);

        // interacting is checked after the original, so BeginLookout runs only when an interaction
        // actually began.
        if (Coop.On && Coop.Players[0] != null && self.interacting && self.Scene is Level level)
            Coop.BeginLookout(level, self, player);
    }
}

/// <summary>
/// Entry point: the constructor stores the instance that Settings reads, and Load and Unload attach
/// and detach both hook sets.
/// </summary>
public class LocalCoopModule : EverestModule {
    public static LocalCoopModule Instance { get; private set; }

    public override Type SettingsType => typeof(LocalCoopSettings);

    /// <summary>
    /// Valid only after the constructor has run, because Instance is set there.
    /// </summary>
    public static LocalCoopSettings Settings => (LocalCoopSettings) Instance._Settings;

    public LocalCoopModule() {
        Instance = this;
    }

    public override void Load() {
        PlayerHooks.Load();
        LevelHooks.Load();
        Logger.Log(LogLevel.Info, "LocalCoop", "Loaded.");
    }

    public override void Unload() {
        // Detaches in the reverse order of Load, then deregisters input.
        LevelHooks.Unload();
        PlayerHooks.Unload();
        CoopInput.Deregister();
    }

    public override void OnInputInitialize() {
        base.OnInputInitialize();
        CoopInput.Initialize();
    }

    public override void OnInputDeregister() {
        base.OnInputDeregister();
        CoopInput.Deregister();
    }
}
