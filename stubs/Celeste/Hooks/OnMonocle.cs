/*
 * Stand-in for HookGen's On.Monocle events: Binding.Check, Pressed and Released run their handlers
 * newest outermost, each handler's orig the next one in, Binding's own reading innermost.
 */
using System.Collections.Generic;

namespace On.Monocle;

public static class Binding {
    public delegate bool orig_Check(global::Monocle.Binding self, int gamepadIndex, float threshold);
    public delegate bool hook_Check(orig_Check orig, global::Monocle.Binding self, int gamepadIndex, float threshold);
    public delegate bool orig_Pressed(global::Monocle.Binding self, int gamepadIndex, float threshold);
    public delegate bool hook_Pressed(orig_Pressed orig, global::Monocle.Binding self, int gamepadIndex, float threshold);
    public delegate bool orig_Released(global::Monocle.Binding self, int gamepadIndex, float threshold);
    public delegate bool hook_Released(orig_Released orig, global::Monocle.Binding self, int gamepadIndex, float threshold);

    static readonly List<hook_Check> check = new List<hook_Check>();
    static readonly List<hook_Pressed> pressed = new List<hook_Pressed>();
    static readonly List<hook_Released> released = new List<hook_Released>();

    public static event hook_Check Check { add => check.Add(value); remove => check.Remove(value); }
    public static event hook_Pressed Pressed { add => pressed.Add(value); remove => pressed.Remove(value); }
    public static event hook_Released Released { add => released.Add(value); remove => released.Remove(value); }

    /// <summary>
    /// In this stub, handlers see only reads made through CallCheck, CallPressed or CallReleased.
    /// HookGen detours the Binding methods themselves.
    /// </summary>
    internal static bool CallCheck(global::Monocle.Binding self, int gamepadIndex, float threshold, orig_Check body) =>
        HookChain.Build(check, body, (hook, next) => (s, i, t) => hook(next, s, i, t))(self, gamepadIndex, threshold);
    internal static bool CallPressed(global::Monocle.Binding self, int gamepadIndex, float threshold, orig_Pressed body) =>
        HookChain.Build(pressed, body, (hook, next) => (s, i, t) => hook(next, s, i, t))(self, gamepadIndex, threshold);
    internal static bool CallReleased(global::Monocle.Binding self, int gamepadIndex, float threshold, orig_Released body) =>
        HookChain.Build(released, body, (hook, next) => (s, i, t) => hook(next, s, i, t))(self, gamepadIndex, threshold);
}
