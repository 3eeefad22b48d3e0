/*
 * Stand-in for HookGen's On.Celeste.Level, On.Celeste.CutsceneEntity and On.Celeste.Lookout:
 * events the mod adds handlers to, and the Call* entry points the stand-in's methods run through.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace On.Celeste;

public static class Level {
    public delegate void orig_LoadLevel(global::Celeste.Level self, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
    public delegate void hook_LoadLevel(orig_LoadLevel orig, global::Celeste.Level self, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
    public delegate void orig_Update(global::Celeste.Level self);
    public delegate void hook_Update(orig_Update orig, global::Celeste.Level self);
    public delegate void orig_NextLevel(global::Celeste.Level self, Vector2 at, Vector2 dir);
    public delegate void hook_NextLevel(orig_NextLevel orig, global::Celeste.Level self, Vector2 at, Vector2 dir);
    public delegate void orig_UnloadLevel(global::Celeste.Level self);
    public delegate void hook_UnloadLevel(orig_UnloadLevel orig, global::Celeste.Level self);
    public delegate void orig_StartCutscene(global::Celeste.Level self, Action<global::Celeste.Level> onSkip, bool fadeInOnSkip, bool endingChapterAfterCutscene, bool resetZoomOnSkip);
    public delegate void hook_StartCutscene(orig_StartCutscene orig, global::Celeste.Level self, Action<global::Celeste.Level> onSkip, bool fadeInOnSkip, bool endingChapterAfterCutscene, bool resetZoomOnSkip);

    static readonly List<hook_LoadLevel> loadLevel = new List<hook_LoadLevel>();
    static readonly List<hook_Update> update = new List<hook_Update>();
    static readonly List<hook_NextLevel> nextLevel = new List<hook_NextLevel>();
    static readonly List<hook_UnloadLevel> unloadLevel = new List<hook_UnloadLevel>();
    static readonly List<hook_StartCutscene> startCutscene = new List<hook_StartCutscene>();

    public static event hook_LoadLevel LoadLevel { add => loadLevel.Add(value); remove => loadLevel.Remove(value); }
    public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    public static event hook_NextLevel NextLevel { add => nextLevel.Add(value); remove => nextLevel.Remove(value); }
    public static event hook_UnloadLevel UnloadLevel { add => unloadLevel.Add(value); remove => unloadLevel.Remove(value); }
    public static event hook_StartCutscene StartCutscene { add => startCutscene.Add(value); remove => startCutscene.Remove(value); }

    /// <summary>
    /// In this stub a handler runs only when code passes its body through CallLoadLevel, and the
    /// same holds for each Call method here. HookGen's event detours Level.LoadLevel itself, so
    /// every caller of the game method, the game's own code included, goes through the handlers.
    /// </summary>
    internal static void CallLoadLevel(global::Celeste.Level self, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader, orig_LoadLevel body) =>
        HookChain.Build(loadLevel, body, (hook, next) => (s, i, f) => hook(next, s, i, f))(self, playerIntro, isFromLoader);

    internal static void CallUpdate(global::Celeste.Level self, orig_Update body) =>
        HookChain.Build(update, body, (hook, next) => s => hook(next, s))(self);

    internal static void CallNextLevel(global::Celeste.Level self, Vector2 at, Vector2 dir, orig_NextLevel body) =>
        HookChain.Build(nextLevel, body, (hook, next) => (s, a, d) => hook(next, s, a, d))(self, at, dir);

    internal static void CallUnloadLevel(global::Celeste.Level self, orig_UnloadLevel body) =>
        HookChain.Build(unloadLevel, body, (hook, next) => s => hook(next, s))(self);

    internal static void CallStartCutscene(global::Celeste.Level self, Action<global::Celeste.Level> onSkip, bool fadeInOnSkip, bool endingChapterAfterCutscene, bool resetZoomOnSkip, orig_StartCutscene body) =>
        HookChain.Build(startCutscene, body, (hook, next) => (s, o, f, e, r) => hook(next, s, o, f, e, r))(self, onSkip, fadeInOnSkip, endingChapterAfterCutscene, resetZoomOnSkip);
}

public static class CutsceneEntity {
    public delegate void orig_ctor(global::Celeste.CutsceneEntity self, bool fadeInOnSkip, bool endingChapterAfter);
    public delegate void hook_ctor(orig_ctor orig, global::Celeste.CutsceneEntity self, bool fadeInOnSkip, bool endingChapterAfter);
    public delegate void orig_Start(global::Celeste.CutsceneEntity self);
    public delegate void hook_Start(orig_Start orig, global::Celeste.CutsceneEntity self);

    static readonly List<hook_ctor> ctorHooks = new List<hook_ctor>();
    static readonly List<hook_Start> start = new List<hook_Start>();

    public static event hook_ctor ctor { add => ctorHooks.Add(value); remove => ctorHooks.Remove(value); }
    public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }

    /// <summary>
    /// Constructor handlers here run only if something calls CallCtor with the constructor's body.
    /// HookGen's ctor event detours the real CutsceneEntity constructor, so every new cutscene
    /// entity passes through it.
    /// </summary>
    internal static void CallCtor(global::Celeste.CutsceneEntity self, bool fadeInOnSkip, bool endingChapterAfter, orig_ctor body) =>
        HookChain.Build(ctorHooks, body, (hook, next) => (s, f, e) => hook(next, s, f, e))(self, fadeInOnSkip, endingChapterAfter);

    internal static void CallStart(global::Celeste.CutsceneEntity self, orig_Start body) =>
        HookChain.Build(start, body, (hook, next) => s => hook(next, s))(self);
}

public static class Lookout {
    public delegate void orig_Interact(global::Celeste.Lookout self, global::Celeste.Player player);
    public delegate void hook_Interact(orig_Interact orig, global::Celeste.Lookout self, global::Celeste.Player player);

    static readonly List<hook_Interact> interact = new List<hook_Interact>();

    public static event hook_Interact Interact { add => interact.Add(value); remove => interact.Remove(value); }

    internal static void CallInteract(global::Celeste.Lookout self, global::Celeste.Player player, orig_Interact body) =>
        HookChain.Build(interact, body, (hook, next) => (s, p) => hook(next, s, p))(self, player);
}
