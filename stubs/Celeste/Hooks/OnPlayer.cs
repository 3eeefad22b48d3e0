/*
 * Stand-in for HookGen's On.Celeste.Player and On.Celeste.PlayerDeadBody: the hook events the mod
 * attaches to, run by the player and its dead body around their own method bodies.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace On.Celeste;

public static class Player {
    public delegate void orig_Update(global::Celeste.Player self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.Player self);
    public delegate void orig_Render(global::Celeste.Player self);
    public delegate void hook_Render(orig_Render orig, global::Celeste.Player self);
    public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
    public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
    public delegate void orig_UpdateHair(global::Celeste.Player self, bool applyGravity);
    public delegate void hook_UpdateHair(orig_UpdateHair orig, global::Celeste.Player self, bool applyGravity);
    public delegate Color orig_GetTrailColor(global::Celeste.Player self, bool wasDashB);
    public delegate Color hook_GetTrailColor(orig_GetTrailColor orig, global::Celeste.Player self, bool wasDashB);
    public delegate void orig_ResetSprite(global::Celeste.Player self, global::Celeste.PlayerSpriteMode mode);
    public delegate void hook_ResetSprite(orig_ResetSprite orig, global::Celeste.Player self, global::Celeste.PlayerSpriteMode mode);

    static readonly List<hook_Update> update = new List<hook_Update>();
    static readonly List<hook_Render> render = new List<hook_Render>();
    static readonly List<hook_Die> die = new List<hook_Die>();
    static readonly List<hook_UpdateHair> updateHair = new List<hook_UpdateHair>();
    static readonly List<hook_GetTrailColor> getTrailColor = new List<hook_GetTrailColor>();
    static readonly List<hook_ResetSprite> resetSprite = new List<hook_ResetSprite>();

    public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    public static event hook_Render Render { add => render.Add(value); remove => render.Remove(value); }
    public static event hook_Die Die { add => die.Add(value); remove => die.Remove(value); }
    public static event hook_UpdateHair UpdateHair { add => updateHair.Add(value); remove => updateHair.Remove(value); }
    public static event hook_GetTrailColor GetTrailColor { add => getTrailColor.Add(value); remove => getTrailColor.Remove(value); }
    public static event hook_ResetSprite ResetSprite { add => resetSprite.Add(value); remove => resetSprite.Remove(value); }

    internal static void CallUpdate(global::Celeste.Player self, orig_Update body) =>
        HookChain.Build(update, body, (hook, next) => s => hook(next, s))(self);

    internal static void CallRender(global::Celeste.Player self, orig_Render body) =>
        HookChain.Build(render, body, (hook, next) => s => hook(next, s))(self);

    /// <summary>
    /// Die handlers run only when code passes its body through CallDie, and the same holds for
    /// every Call method in this file. HookGen's Die event detours the game's Player.Die for all of
    /// its callers.
    /// </summary>
    internal static global::Celeste.PlayerDeadBody CallDie(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats, orig_Die body) =>
        HookChain.Build(die, body, (hook, next) => (s, d, e, r) => hook(next, s, d, e, r))(self, direction, evenIfInvincible, registerDeathInStats);

    internal static void CallUpdateHair(global::Celeste.Player self, bool applyGravity, orig_UpdateHair body) =>
        HookChain.Build(updateHair, body, (hook, next) => (s, g) => hook(next, s, g))(self, applyGravity);

    internal static Color CallGetTrailColor(global::Celeste.Player self, bool wasDashB, orig_GetTrailColor body) =>
        HookChain.Build(getTrailColor, body, (hook, next) => (s, b) => hook(next, s, b))(self, wasDashB);

    internal static void CallResetSprite(global::Celeste.Player self, global::Celeste.PlayerSpriteMode mode, orig_ResetSprite body) =>
        HookChain.Build(resetSprite, body, (hook, next) => (s, m) => hook(next, s, m))(self, mode);
}

public static class PlayerDeadBody {
    public delegate void orig_End(global::Celeste.PlayerDeadBody self);
    public delegate void hook_End(orig_End orig, global::Celeste.PlayerDeadBody self);
    public delegate void orig_Update(global::Celeste.PlayerDeadBody self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.PlayerDeadBody self);

    static readonly List<hook_End> end = new List<hook_End>();
    static readonly List<hook_Update> update = new List<hook_Update>();

    public static event hook_End End { add => end.Add(value); remove => end.Remove(value); }
    public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }

    internal static void CallEnd(global::Celeste.PlayerDeadBody self, orig_End body) =>
        HookChain.Build(end, body, (hook, next) => s => hook(next, s))(self);

    internal static void CallUpdate(global::Celeste.PlayerDeadBody self, orig_Update body) =>
        HookChain.Build(update, body, (hook, next) => s => hook(next, s))(self);
}
