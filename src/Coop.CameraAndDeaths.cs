/*
 * Combines the players' camera targets and handles what a single death or bubble means for
 * everyone. CameraTarget wraps the game's per-player target and centres it on all active players;
 * RestartsRoom and OnDied decide whether a death restarts the room and record it per slot, while
 * the follower helpers hand keys to a partner and send berries back to their start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop;

public static partial class Coop
{
    static bool cameraMoved;

    /// <summary>
    /// Set while the original target function runs for the other players, so a nested call returns
    /// the plain target instead of combining again.
    /// </summary>
    static bool combining;

    /// <summary>The camera aims at the middle of all active players, held within the leader's slack.</summary>
    public static Vector2 CameraTarget(Func<Player, Vector2> orig, Player self)
    {
        var own = orig(self);
        if (combining || !On || Info(self) is not { Mode: CoopMode.Active })
            return own;
        if (self.Scene is not Level level)
            return own;

        var low = own;
        var high = own;
        var leader = own;
        bool any = false;

        combining = true;
        try
        {
            for (int i = 0; i < Slots; i++)
            {
                var other = Players[i];
                if (ReferenceEquals(other, self) || !SlotActive(i, level) || other.level == null)
                    continue;
                var target = orig(other);
                low = Vector2.Min(low, target);
                high = Vector2.Max(high, target);
                if (i == LeaderSlot)
                    leader = target;
                any = true;
            }
        }
        finally { combining = false; }

        if (!any)
            return own;

        // Example: self at 100, another at 300 which is also the leader: the midpoint 200 is
        // clamped into 220..380, giving 220.
        var point = (low + high) * 0.5f;
        point.X = MathHelper.Clamp(point.X, leader.X - LeaderSlackX, leader.X + LeaderSlackX);
        point.Y = MathHelper.Clamp(point.Y, leader.Y - LeaderSlackY, leader.Y + LeaderSlackY);
        return point;
    }

    /// <summary>Whether this death sends everyone back to the room's start.</summary>
    public static bool RestartsRoom(Level level, PlayerDeadBody body) =>
        body.HasGolden || ForceRestart || level.RetryPlayerCorpse == body ||
        LocalCoopModule.Settings.OnDeath == DeathModes.RestartTogether || !AnyActive(level);

    /// <summary>A death within two seconds of coming back at the room's start marks that start as unsafe
    /// for this player.</summary>
    public static void OnDied(Level level, Player player, PlayerInfo info, PlayerDeadBody body)
    {
        int slot = info.Slot;
        Bodies[slot] = body;
        died[slot] = true;
        // Example: back at the start at TimeActive 10, dead at 11.5: 1.5 is under 2, so the start
        // is marked unsafe and StartSpot refuses it until EndTransition clears it.
        if (startSpawnAt[slot] >= 0f && level.TimeActive - startSpawnAt[slot] < 2f)
            startUnsafe[slot] = true;
        startSpawnAt[slot] = -1f;
    }

    public static void HandOverKeys(Player dying, Player partner)
    {
        var followers = dying.Leader.Followers;
        // Walks backwards so removing an entry does not skip the next one.
        for (int i = followers.Count - 1; i >= 0; i--)
        {
            var follower = followers[i];
            if (follower.Entity is not Key)
                continue;
            followers.RemoveAt(i);
            follower.Leader = null;
            partner.Leader.GainFollower(follower);
        }
    }

    /// <summary>The non-golden berries following a player, or null when there are none.</summary>
    public static List<Strawberry> BerriesOf(Player player)
    {
        List<Strawberry> mine = null;
        foreach (Follower follower in player.Leader.Followers)
            if (follower.Entity is Strawberry berry && !berry.Golden)
                (mine ??= new List<Strawberry>()).Add(berry);
        return mine;
    }

    /// <summary>A dropped berry cannot be collected until it is back at its start, or five seconds
    /// have passed.</summary>
    public static void HoldUntilHome(Strawberry berry)
    {
        // Only loose berries still in a scene are held.
        if (berry.Scene == null || berry.Follower.Leader != null)
            return;
        berry.Collidable = false;
        berry.Add(new Coroutine(WaitUntilHome(berry), true));
    }

    static IEnumerator WaitUntilHome(Strawberry berry)
    {
        yield return 0.25f;
        float waited = 0f;
        // After a 0.25 s pause, waits until within 1 unit of its start or 5 seconds pass, and
        // becomes collectable only if nobody has picked it up meanwhile.
        while (waited < 5f && Vector2.DistanceSquared(berry.Position, berry.start) > 1f)
        {
            waited += Engine.DeltaTime;
            yield return null;
        }
        if (berry.Follower.Leader == null)
            berry.Collidable = true;
    }

    static void SendBerriesHome(Player player)
    {
        var mine = BerriesOf(player);
        if (mine == null)
            return;

        foreach (var berry in mine)
        {
            player.Leader.LoseFollower(berry.Follower);
            HoldUntilHome(berry);
        }
    }
}
