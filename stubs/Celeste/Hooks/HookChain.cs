/*
 * Stand-in for HookGen's generated hook plumbing: each On.* event keeps its handlers in a list, and
 * a call runs them the way HookGen's output does under Everest, the newest handler outermost, each
 * handler's orig the next one in, the stand-in's own body innermost.
 */
using System;
using System.Collections.Generic;

namespace On;

internal static class HookChain {
    public static TOrig Build<TOrig, THook>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) {
        TOrig next = body;
        foreach (THook hook in hooks.ToArray())
            next = wrap(hook, next);
        return next;
    }
}
