/*
 * Decides which single player holds the stage while a cutscene runs or a lookout is in use. The
 * star is the player the cutscene object keeps in a Player-typed field, else the player noted when
 * it was made, else the instigator. TakeStage activates and pins the star and tucks everyone else;
 * FrameStart calls BeginCutscene or CheckStar each cutscene frame and drops the stage once Staged
 * turns false, after which ReleaseAuto frees the tucked players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;

namespace Celeste.Mod.LocalCoop;

public static partial class Coop
{
    /// <summary>The lookout in use, which holds the stage while someone looks through it.</summary>
    static Lookout activeLookout;
    /// <summary>
    /// Where each other active player stood when a lookout began, handed to their PlayerInfo.Home
    /// after tucking.
    /// </summary>
    static readonly Vector2?[] homes = new Vector2?[Slots];

    public static Player CutscenePlayer;
    public static CutsceneEntity StartingCutscene;
    static CutsceneEntity activeCutscene;

    /// <summary>
    /// Per cutscene type, its instance fields of a Player type, searched from the most derived type
    /// down to, but excluding, Entity.
    /// </summary>
    static readonly Dictionary<Type, FieldInfo[]> playerFields = new();
    static readonly ConditionalWeakTable<CutsceneEntity, Player> cutsceneMakers = new();

    public static void NoteCutsceneMaker(CutsceneEntity cutscene)
    {
        // The updating player is preferred; with neither set nothing is noted.
        var who = Updating ?? Context;
        if (who != null)
            cutsceneMakers.AddOrUpdate(cutscene, who);
    }

    static Player HeldPlayer(CutsceneEntity cutscene)
    {
        var type = cutscene.GetType();
        if (!playerFields.TryGetValue(type, out var fields))
        {
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Entity); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (typeof(Player).IsAssignableFrom(field.FieldType))
                        list.Add(field);
            fields = list.ToArray();
            playerFields[type] = fields;
        }
        foreach (var field in fields)
            if (field.GetValue(cutscene) is Player player)
                return player;
        return null;
    }

    /// <summary>A cutscene, or a lookout in use, holds the stage.</summary>
    public static bool Staged(Level level) =>
        level.InCutscene || activeLookout != null && activeLookout.Scene == level && activeLookout.interacting;

    public static void BeginLookout(Level level, Lookout lookout, Player viewer)
    {
        if (!Alive(viewer, level) || Info(viewer) == null || level.InCutscene)
            return;
        activeLookout = lookout;
        // Homes are noted before TakeStage because Deactivate, run inside it, clears Home.
        for (int i = 0; i < Slots; i++)
            homes[i] = ReferenceEquals(Players[i], viewer) || !SlotActive(i, level) ? null : Players[i].Position;
        TakeStage(level, viewer);
        for (int i = 0; i < Slots; i++)
            if (slotInfo[i] is { Mode: CoopMode.Tucked } && homes[i].HasValue)
                slotInfo[i].Home = homes[i];
    }

    public static void BeginCutscene(Level level)
    {
        // The starting cutscene's own player field, else whoever was updating when it was made.
        Player instigator = null;
        if (StartingCutscene is { } starting)
        {
            activeCutscene = starting;
            instigator = HeldPlayer(starting);
            instigator ??= cutsceneMakers.TryGetValue(starting, out var maker) ? maker : null;
            if (!Alive(instigator, level) || Info(instigator) == null)
                instigator = null;
        }

        if (instigator == null)
        {
            // Without a star from the cutscene, an existing stage holder is kept.
            if (CutscenePlayer != null)
                return;
            instigator = Instigator(level);
        }
        if (!Alive(instigator, level) || Info(instigator) == null)
            return;

        TakeStage(level, instigator);
    }

    /// <summary>Hands the stage over when the running cutscene turns out to hold a different player.</summary>
    static void CheckStar(Level level)
    {
        if (activeCutscene == null || activeCutscene.Scene != level)
            return;
        var star = HeldPlayer(activeCutscene);
        if (star != null && !ReferenceEquals(star, CutscenePlayer) && Alive(star, level) && Info(star) != null)
        {
            Log($"Cutscene belongs to player {Info(star).Slot + 1}; switching.");
            TakeStage(level, star);
        }
    }

    static void TakeStage(Level level, Player star)
    {
        var info = Info(star);
        // The star bypasses Activate, so no refill or state reset happens for it.
        if (info.Mode != CoopMode.Active)
        {
            info.Mode = CoopMode.Active;
            info.ModeTime = 0f;
            info.AutoDrop = false;
            star.Collidable = true;
            star.Visible = true;
        }
        CutscenePlayer = star;
        Pinned = star;
        TuckOthers(level, star);
        SetFirst(level, star);
    }

    /// <summary>Everyone else is tucked away while one player holds the stage.</summary>
    static void TuckOthers(Level level, Player keep)
    {
        for (int i = 0; i < Slots; i++)
        {
            var player = Players[i];
            var info = slotInfo[i];
            if (ReferenceEquals(player, keep) || info == null || !Alive(player, level))
                continue;
            if (info.Mode == CoopMode.Active)
                Deactivate(player, info, CoopMode.Tucked);
            else if (info.Mode == CoopMode.Bubble)
            {
                // A bubble is already deactivated; it is only hidden.
                info.Mode = CoopMode.Tucked;
                info.ModeTime = 0f;
                info.ReleaseWait = 0f;
                info.AutoDrop = false;
                player.Visible = false;
            }
        }
    }
}
