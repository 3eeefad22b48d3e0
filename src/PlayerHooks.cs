/*
 * Attaches detours to the game's player, dead-body, hazard and pickup methods so that each extra
 * player is updated, coloured and killed on its own terms, and pickups are filtered per player.
 * When coop is off or a player has no PlayerInfo, the game's own behaviour runs instead. Load and
 * Unload mirror each other: every += in Load has a matching -= in Unload, and the reflection Hook
 * on the CameraTarget getter is disposed. Many handlers capture a value before calling orig and
 * react only to what changed afterwards, such as a hazard's moving flag or a dust graphic's eye
 * texture. Shared state sits in Coop static fields such as Updating, BoostUsed, BoostRider,
 * ForceRestart and ReloadPending, and in the CoopInput stack, which OnUpdate pushes and pops
 * around each player's original update.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.LocalCoop;

/// <summary>
/// Everything the player does: steering, collecting, and how the game draws the
/// extra characters.
/// </summary>
public static class PlayerHooks {
    /// <summary>
    /// Built by Load from the CameraTarget property getter and routed to Coop's public static
    /// CameraTarget method; null before Load and after Unload.
    /// </summary>
    private static Hook cameraTargetHook;

    public static void Load() {
        On.Celeste.Player.Update += OnUpdate;
        On.Celeste.Player.Render += OnRender;
        On.Celeste.Player.Die += OnDie;
        On.Celeste.Player.UpdateHair += OnUpdateHair;
        On.Celeste.Player.GetTrailColor += OnGetTrailColor;
        On.Celeste.Player.ResetSprite += OnResetSprite;

        On.Celeste.PlayerDeadBody.End += OnDeadBodyEnd;
        On.Celeste.PlayerDeadBody.Update += OnDeadBodyUpdate;
        On.Celeste.TheoCrystal.Die += OnTheoDie;

        On.Celeste.BadelineBoost.OnPlayer += OnBoostPlayer;
        On.Celeste.TrackSpinner.OnPlayer += OnTrackSpinnerPlayer;
        On.Celeste.RotateSpinner.OnPlayer += OnRotateSpinnerPlayer;
        On.Celeste.Slider.OnPlayer += OnSliderPlayer;
        On.Celeste.DustGraphic.OnHitPlayer += OnDustHitPlayer;

        On.Celeste.Refill.OnPlayer += OnRefillPlayer;
        On.Celeste.Booster.OnPlayer += OnBoosterPlayer;
        On.Celeste.FlyFeather.OnPlayer += OnFeatherPlayer;
        On.Celeste.Refill.Render += OnRefillRender;
        On.Celeste.FlyFeather.Render += OnFeatherRender;

        // Constructed last in Load, after all event handlers are attached; it stays in force until
        // Unload disposes it.
        cameraTargetHook = new Hook(
            typeof(Player).GetProperty("CameraTarget").GetGetMethod(),
            typeof(Coop).GetMethod("CameraTarget", BindingFlags.Public | BindingFlags.Static));
    }

    public static void Unload() {
        On.Celeste.Player.Update -= OnUpdate;
        On.Celeste.Player.Render -= OnRender;
        On.Celeste.Player.Die -= OnDie;
        On.Celeste.Player.UpdateHair -= OnUpdateHair;
        On.Celeste.Player.GetTrailColor -= OnGetTrailColor;
        On.Celeste.Player.ResetSprite -= OnResetSprite;

        On.Celeste.PlayerDeadBody.End -= OnDeadBodyEnd;
        On.Celeste.PlayerDeadBody.Update -= OnDeadBodyUpdate;
        On.Celeste.TheoCrystal.Die -= OnTheoDie;

        On.Celeste.BadelineBoost.OnPlayer -= OnBoostPlayer;
        On.Celeste.TrackSpinner.OnPlayer -= OnTrackSpinnerPlayer;
        On.Celeste.RotateSpinner.OnPlayer -= OnRotateSpinnerPlayer;
        On.Celeste.Slider.OnPlayer -= OnSliderPlayer;
        On.Celeste.DustGraphic.OnHitPlayer -= OnDustHitPlayer;

        On.Celeste.Refill.OnPlayer -= OnRefillPlayer;
        On.Celeste.Booster.OnPlayer -= OnBoosterPlayer;
        On.Celeste.FlyFeather.OnPlayer -= OnFeatherPlayer;
        On.Celeste.Refill.Render -= OnRefillRender;
        On.Celeste.FlyFeather.Render -= OnFeatherRender;

        // Null-conditional so Unload also works when the Hook was never built.
        cameraTargetHook?.Dispose();
        cameraTargetHook = null;
    }

    // === main update ==========================================================

    private static void OnUpdate(On.Celeste.Player.orig_Update orig, Player self) {
        Level level = self.Scene as Level;
        // info stays null outside a Level, with coop off, or for a player Coop.Info does not know,
        // and the game's own update then runs unchanged.
        PlayerInfo info = level != null && Coop.On ? Coop.Info(self) : null;
        if (info == null) {
            orig.Invoke(self);
            return;
        }

        // Called first for every known player, including the inactive and bubbled ones that return
        // early below.
        Coop.EndContext(level);

        // A player in any mode other than Active never runs the original update;
        // Coop.UpdateInactive is called instead.
        if (info.Mode != CoopMode.Active) {
            Coop.UpdateInactive(level, self, info);
            return;
        }

        // When TrySelfBubble returns true, the original update is skipped for this frame, and
        // neither the input push nor the Updating change happens.
        if (Coop.TrySelfBubble(level, self, info))
            return;

        // The previous value is saved and restored, not cleared, so a player update nested inside
        // another leaves the outer player in Coop.Updating afterwards.
        Player before = Coop.Updating;
        Coop.Updating = self;

        Coop.SetFirst(level, self);
        Coop.SyncTriggers(level, self);

        // Camera position before the original update, passed to AfterPlayerUpdate once the
        // original has run.
        Vector2 scroll = level.Camera.Position;
        // Pop runs only when Push reported true, which keeps the CoopInput stack balanced.
        bool reading = CoopInput.Push(info.Slot);

        try {
            orig.Invoke(self);
        }
        finally {
            // Inside finally, so even if the original update throws, input is popped, Updating is
            // restored and AfterPlayerUpdate still runs, in that order.
            if (reading)
                CoopInput.Pop();

            Coop.Updating = before;
            Coop.AfterPlayerUpdate(level, self, scroll);
        }
    }

    private static void OnRender(On.Celeste.Player.orig_Render orig, Player self) {
        orig.Invoke(self);

        if (!Coop.On)
            return;

        PlayerInfo info = Coop.Info(self);
        // Drawn after the original so the bubble is on top of the player; the ?. lets a player
        // with no info fall through.
        if (info?.Mode == CoopMode.Bubble)
            Coop.RenderBubble(self, info);
    }

    // === hair and cosmetics ===================================================

    private static void OnUpdateHair(On.Celeste.Player.orig_UpdateHair orig, Player self, bool applyGravity) {
        orig.Invoke(self, applyGravity);

        PlayerInfo info = Coop.Info(self);
        Palette palette = info != null ? Palettes.For(info.Slot) : null;
        // The original colour is left untouched for an unknown slot, the star-fly state or an
        // explicit hair colour override.
        if (palette == null || self.StateMachine.State == Player.StStarFly || self.OverrideHairColor.HasValue)
            return;

        // Fades toward HairUsed at 6 times DeltaTime per frame: at 60 frames a second each frame
        // closes 10% of the remaining gap, so after half a second about 96% of the change is done.
        if (self.Dashes == 0 && self.Dashes < self.MaxDashes)
            info.Hair = Color.Lerp(info.Hair, palette.HairUsed, 6f * Engine.DeltaTime);
        else if (self.Hair.Color == Player.FlashHairColor)
            info.Hair = Player.FlashHairColor;
        else
            info.Hair = self.Dashes == 2 ? palette.HairTwo : palette.Hair;

        // info.Hair carries the colour from frame to frame, which the Lerp above needs.
        self.Hair.Color = info.Hair;
    }

    private static Color OnGetTrailColor(On.Celeste.Player.orig_GetTrailColor orig, Player self, bool wasDashB) {
        PlayerInfo info = Coop.Info(self);
        Palette palette = info != null ? Palettes.For(info.Slot) : null;
        if (palette == null)
            return orig.Invoke(self, wasDashB);

        // For a known palette the original is never called: wasDashB picks Hair, otherwise
        // HairUsed.
        return wasDashB ? palette.Hair : palette.HairUsed;
    }

    private static void OnResetSprite(On.Celeste.Player.orig_ResetSprite orig, Player self, PlayerSpriteMode mode) {
        orig.Invoke(self, mode);

        PlayerInfo info = Coop.Info(self);
        // Applied after the original, so the palette is put on whatever sprite the reset leaves in
        // self.Sprite.
        if (info != null && Palettes.For(info.Slot) != null)
            Palettes.Apply(self.Sprite, info.Slot);
    }

    // === death ================================================================

    private static PlayerDeadBody OnDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
        Level level = self.Scene as Level;
        PlayerInfo info = level != null && Coop.On ? Coop.Info(self) : null;
        if (info == null)
            return orig.Invoke(self, direction, evenIfInvincible, registerDeathInStats);

        // A bubbled or otherwise inactive player cannot die here; callers receive null and get no
        // dead body.
        if (info.Mode != CoopMode.Active)
            return null;

        // real is true only when the player is not already dead, the death is forced or the
        // invincibility assist is off, and the state is not StReflectionFall; only then are keys
        // and berries collected.
        bool real = !self.Dead
            && (evenIfInvincible || !SaveData.Instance.Assists.Invincible)
            && self.StateMachine.State != Player.StReflectionFall;

        System.Collections.Generic.List<Strawberry> held = null;

        if (real) {
            // Keys go to a partner before the original runs, while self still holds them; with no
            // partner they stay on self.
            Player partner = Coop.Partner(self, level);
            if (partner != null)
                Coop.HandOverKeys(self, partner);
            // Taken before orig so the list holds what was carried at the moment of death.
            held = Coop.BerriesOf(self);
        }

        PlayerDeadBody body = orig.Invoke(self, direction, evenIfInvincible, registerDeathInStats);
        // A null body means the original did not produce a death, and the captured berries are
        // then left alone.
        if (body != null) {
            Coop.OnDied(level, self, info, body);

            // A death of the recorded boost rider while that boost is still in this level sets
            // ForceRestart.
            if (Coop.BoostRider == self && Coop.BoostUsed != null && Coop.BoostUsed.Scene == level)
                Coop.ForceRestart = true;

            // held stays null when real was false, so this loop runs only for a real death.
            if (held != null)
                foreach (Strawberry berry in held)
                    Coop.HoldUntilHome(berry);
        }
        return body;
    }

    // === mode boosters ========================================================

    private static void OnBoostPlayer(On.Celeste.BadelineBoost.orig_OnPlayer orig, BadelineBoost self, Player player) {
        // Recorded before the original; each later boost overwrites it, and OnDie compares against
        // BoostRider.
        if (Coop.On && Coop.Running) {
            Coop.BoostUsed = self;
            Coop.BoostRider = player;
        }
        orig.Invoke(self, player);
    }

    private static void OnTrackSpinnerPlayer(On.Celeste.TrackSpinner.orig_OnPlayer orig, TrackSpinner self, Player player) {
        // Only a change from moving to stopped during this contact is reported; a spinner that was
        // already stopped, or is still moving, is ignored.
        bool movingBefore = self.Moving;
        orig.Invoke(self, player);
        if (movingBefore && !self.Moving && Coop.On && Coop.Running)
            Hazards.Stopped(self, player);
    }

    private static void OnRotateSpinnerPlayer(On.Celeste.RotateSpinner.orig_OnPlayer orig, RotateSpinner self, Player player) {
        // Same moving-to-stopped test as for track spinners.
        bool movingBefore = self.Moving;
        orig.Invoke(self, player);
        if (movingBefore && !self.Moving && Coop.On && Coop.Running)
            Hazards.Stopped(self, player);
    }

    private static void OnSliderPlayer(On.Celeste.Slider.orig_OnPlayer orig, Slider self, Player player) {
        // Same test, using the slider's lowercase moving field.
        bool movingBefore = self.moving;
        orig.Invoke(self, player);
        if (movingBefore && !self.moving && Coop.On && Coop.Running)
            Hazards.Stopped(self, player);
    }

    private static void OnDustHitPlayer(On.Celeste.DustGraphic.orig_OnHitPlayer orig, DustGraphic self) {
        // Eye texture and blink coroutine are captured before the original; a changed eye texture
        // afterwards means the hit took effect, and both old values go to Hazards.Daze.
        MTexture before = self.eyeTexture;
        Coroutine blink = self.blink;

        orig.Invoke(self);

        if (self.eyeTexture != before && Coop.On && Coop.Running) {
            Level level = self.Entity?.Scene as Level;
            if (level != null)
                Hazards.Daze(level, self, before, blink);
        }
    }

    private static void OnTheoDie(On.Celeste.TheoCrystal.orig_Die orig, TheoCrystal self) {
        // Set before the original, so the flag is already raised during everything the original
        // does.
        if (Coop.On && Coop.Running)
            Coop.ForceRestart = true;
        orig.Invoke(self);
    }

    /// <summary>
    /// A body reads its owner's input while it animates.
    /// </summary>
    private static void OnDeadBodyUpdate(On.Celeste.PlayerDeadBody.orig_Update orig, PlayerDeadBody self) {
        // slot is -1 when coop is off, outside a Level, with no active player, or when SlotOfBody
        // finds no owner, and the body then updates with ordinary input.
        int slot = Coop.On && self.Scene is Level level && Coop.AnyActive(level) ? Coop.SlotOfBody(self) : -1;

        if (slot < 0) {
            orig.Invoke(self);
            return;
        }

        // Reset to -1 in finally, so a throw inside the body's update cannot leave all input
        // locked to one slot.
        CoopInput.SoloSlot = slot;
        try {
            orig.Invoke(self);
        }
        finally {
            CoopInput.SoloSlot = -1;
        }
    }

    private static void OnDeadBodyEnd(On.Celeste.PlayerDeadBody.orig_End orig, PlayerDeadBody self) {
        Level level = self.Scene as Level;
        // finished stops a body from ending twice; bodies that Coop does not own end the normal
        // way.
        if (level == null || !Coop.On || self.finished || !Coop.OwnsBody(self)) {
            orig.Invoke(self);
            return;
        }

        // When the room does not need restarting, hazards resume and the body removes itself
        // without the original End.
        if (!Coop.RestartsRoom(level, self)) {
            Hazards.Resume();
            self.finished = true;
            self.RemoveSelf();
            return;
        }

        // While a reload is already pending, later owned bodies only mark themselves finished.
        if (Coop.ReloadPending) {
            self.finished = true;
            return;
        }

        // Set before orig, so any body that ends while the original is running sees that a reload
        // is pending.
        Coop.ReloadPending = true;
        orig.Invoke(self);
    }

    // === the lesser pickups ===================================================

    private static void OnRefillPlayer(On.Celeste.Refill.orig_OnPlayer orig, Refill self, Player player) {
        // When Copies.Allows refuses this player, the original is not called and the pickup stays
        // as it was.
        if (Copies.Allows(self, player))
            orig.Invoke(self, player);
    }

    private static void OnBoosterPlayer(On.Celeste.Booster.orig_OnPlayer orig, Booster self, Player player) {
        if (Copies.Allows(self, player))
            orig.Invoke(self, player);
    }

    private static void OnFeatherPlayer(On.Celeste.FlyFeather.orig_OnPlayer orig, FlyFeather self, Player player) {
        if (Copies.Allows(self, player))
            orig.Invoke(self, player);
    }

    private static void OnRefillRender(On.Celeste.Refill.orig_Render orig, Refill self) {
        orig.Invoke(self);
        // Drawn after the original so the dot appears on top.
        Copies.DrawDot(self);
    }

    private static void OnFeatherRender(On.Celeste.FlyFeather.orig_Render orig, FlyFeather self) {
        orig.Invoke(self);
        Copies.DrawDot(self);
    }
}
