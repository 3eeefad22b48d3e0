/*
 * Stand-in for HookGen's On.Celeste events of the game objects (pickups, hazards, TheoCrystal,
 * BadelineBoost, the chaser): handlers run newest outermost, each orig the next one in, the
 * object's own body innermost.
 */
using System.Collections.Generic;

namespace On.Celeste;

public static class Refill {
    public delegate void orig_OnPlayer(global::Celeste.Refill self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Refill self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    /// <summary>
    /// Under HookGen, OnPlayer detours Refill.OnPlayer for every caller, including the game's own
    /// collision code. In this stub a handler runs only when code passes its body through
    /// CallOnPlayer, and the same holds for every Call method in this file.
    /// </summary>
    internal static void CallOnPlayer(global::Celeste.Refill self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);

    public delegate void orig_Render(global::Celeste.Refill self);
    public delegate void hook_Render(orig_Render orig, global::Celeste.Refill self);
    static readonly List<hook_Render> render = new List<hook_Render>();
    public static event hook_Render Render { add => render.Add(value); remove => render.Remove(value); }
    /// <summary>
    /// Render handlers here depend on code routing through CallRender. The real event wraps the
    /// game's Render wherever the engine draws the refill.
    /// </summary>
    internal static void CallRender(global::Celeste.Refill self, orig_Render body) =>
        HookChain.Build(render, body, (hook, next) => s => hook(next, s))(self);
}

public static class FlyFeather {
    public delegate void orig_OnPlayer(global::Celeste.FlyFeather self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.FlyFeather self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.FlyFeather self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);

    public delegate void orig_Render(global::Celeste.FlyFeather self);
    public delegate void hook_Render(orig_Render orig, global::Celeste.FlyFeather self);
    static readonly List<hook_Render> render = new List<hook_Render>();
    public static event hook_Render Render { add => render.Add(value); remove => render.Remove(value); }
    internal static void CallRender(global::Celeste.FlyFeather self, orig_Render body) =>
        HookChain.Build(render, body, (hook, next) => s => hook(next, s))(self);
}

public static class Booster {
    public delegate void orig_OnPlayer(global::Celeste.Booster self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Booster self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.Booster self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}

public static class TrackSpinner {
    public delegate void orig_OnPlayer(global::Celeste.TrackSpinner self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.TrackSpinner self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.TrackSpinner self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}

public static class RotateSpinner {
    public delegate void orig_OnPlayer(global::Celeste.RotateSpinner self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.RotateSpinner self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.RotateSpinner self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}

public static class Slider {
    public delegate void orig_OnPlayer(global::Celeste.Slider self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Slider self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.Slider self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}

public static class BadelineBoost {
    public delegate void orig_OnPlayer(global::Celeste.BadelineBoost self, global::Celeste.Player player);
    public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.BadelineBoost self, global::Celeste.Player player);
    static readonly List<hook_OnPlayer> onPlayer = new List<hook_OnPlayer>();
    public static event hook_OnPlayer OnPlayer { add => onPlayer.Add(value); remove => onPlayer.Remove(value); }
    internal static void CallOnPlayer(global::Celeste.BadelineBoost self, global::Celeste.Player player, orig_OnPlayer body) =>
        HookChain.Build(onPlayer, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}

public static class DustGraphic {
    public delegate void orig_OnHitPlayer(global::Celeste.DustGraphic self);
    public delegate void hook_OnHitPlayer(orig_OnHitPlayer orig, global::Celeste.DustGraphic self);
    static readonly List<hook_OnHitPlayer> onHitPlayer = new List<hook_OnHitPlayer>();
    public static event hook_OnHitPlayer OnHitPlayer { add => onHitPlayer.Add(value); remove => onHitPlayer.Remove(value); }
    internal static void CallOnHitPlayer(global::Celeste.DustGraphic self, orig_OnHitPlayer body) =>
        HookChain.Build(onHitPlayer, body, (hook, next) => s => hook(next, s))(self);
}

public static class TheoCrystal {
    public delegate void orig_Die(global::Celeste.TheoCrystal self);
    public delegate void hook_Die(orig_Die orig, global::Celeste.TheoCrystal self);
    static readonly List<hook_Die> die = new List<hook_Die>();
    public static event hook_Die Die { add => die.Add(value); remove => die.Remove(value); }
    internal static void CallDie(global::Celeste.TheoCrystal self, orig_Die body) =>
        HookChain.Build(die, body, (hook, next) => s => hook(next, s))(self);
}

public static class BadelineOldsite {
    public delegate void orig_Update(global::Celeste.BadelineOldsite self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.BadelineOldsite self);
    static readonly List<hook_Update> update = new List<hook_Update>();
    public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    internal static void CallUpdate(global::Celeste.BadelineOldsite self, orig_Update body) =>
        HookChain.Build(update, body, (hook, next) => s => hook(next, s))(self);
}
