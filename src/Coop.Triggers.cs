/*
 * Keeps triggers consistent with several players. After each player update, AfterPlayerUpdate
 * keeps only the first camera move of the frame and marks each trigger as entered while any living
 * player is inside it; SyncTriggers instead mirrors a single player's set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop;

public static partial class Coop
{
    public static void SyncTriggers(Level level, Player self)
    {
        var inside = self.triggersInside;
        foreach (Trigger trigger in level.Tracker.GetEntities<Trigger>())
        {
            bool contains = inside.Contains(trigger);
            trigger.Triggered = contains;
            trigger.PlayerIsInside = contains;
        }
    }

    /// <summary>
    /// Reused each call to avoid allocation; only the first count entries are valid.
    /// </summary>
    static readonly HashSet<Trigger>[] insideSets = new HashSet<Trigger>[Slots];

    /// <summary>A trigger counts as occupied while any living player is inside it.</summary>
    static void UnionTriggers(Level level)
    {
        int count = 0;
        for (int i = 0; i < Slots; i++)
            if (Alive(Players[i], level))
                insideSets[count++] = Players[i].triggersInside;

        foreach (Trigger trigger in level.Tracker.GetEntities<Trigger>())
        {
            bool inside = false;
            // A trigger stays entered while any living player's set contains it, so one player
            // leaving does not clear it for the others.
            for (int i = 0; i < count && !inside; i++)
                inside = insideSets[i].Contains(trigger);
            trigger.Triggered = inside;
            trigger.PlayerIsInside = inside;
        }
    }

    /// <summary>Only the first camera move of a frame is kept; later players' updates put the camera back.</summary>
    public static void AfterPlayerUpdate(Level level, Player self, Vector2 cameraBefore)
    {
        if (level.Camera.Position != cameraBefore)
        {
            if (cameraMoved)
                level.Camera.Position = cameraBefore;
            else
                cameraMoved = true;
        }

        UnionTriggers(level);
        // The update may have reordered the tracker's player list, so the default primary is put
        // back in front.
        SetFirst(level, DefaultPrimary(level));
    }
}
