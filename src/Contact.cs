/*
 * Each frame, Update first lets partners pop bubbles and then counts down the per-slot grace and
 * per-pair cooldown timers. It then tests every unordered pair of the four slots for overlap. An
 * overlap that begins while either body is not solid or still in grace is marked as a ghost and
 * ignored until the two bodies part. Every other overlap goes to Resolve, which treats it as
 * stacked or side by side depending on which penetration is smaller. The pair tables are only ever
 * indexed with a < b. Reset clears all of this state, and Ghost starts a slot's grace.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop
{
    // Players bump: falling on a head boops it, side-by-side bodies
    // shove each other apart, and a dash into an ally knocks both back.

    public static class Contact
    {
        /// <summary>
        /// Set when an overlap began while a body was unsolid or in grace. It is cleared only when
        /// the pair stops overlapping or either body stops being collidable.
        /// </summary>
        private static readonly bool[,] ghost = new bool[Coop.Slots, Coop.Slots];
        /// <summary>
        /// Seconds until this pair can boop or knock again: 0.12 after a head bounce and 0.2 after
        /// a dash knock.
        /// </summary>
        private static readonly float[,] cooldown = new float[Coop.Slots, Coop.Slots];
        /// <summary>
        /// Seconds of pass-through left per slot. The countdown can dip slightly below zero, and
        /// only positive values count.
        /// </summary>
        private static readonly float[] grace = new float[Coop.Slots];

        /// <summary>
        /// Compared against squared center distance, so the partner must be within 16 units of the
        /// bubble's center.
        /// </summary>
        private const float PopReach = 16f;
        private const float KnockSpeed = 140f;
        /// <summary>
        /// Negative means upward. Knock uses Math.Min, so a body already rising faster keeps its
        /// own speed.
        /// </summary>
        private const float KnockHop = -70f;
        private const float AppearGrace = 1f;

        public static void Reset()
        {
            Array.Clear(ghost, 0, ghost.Length);
            Array.Clear(cooldown, 0, cooldown.Length);
            Array.Clear(grace, 0, grace.Length);
        }

        // A freshly appeared body can be passed through for a moment,
        // and any overlap begun then lasts until the bodies separate.
        public static void Ghost(int slot)
        {
            // Calling this again restarts the full second rather than adding to what is left.
            grace[slot] = AppearGrace;
        }

        /// <summary>
        /// Only normal, climbing and dashing bodies shove or get shoved. Overlaps in any other
        /// state turn into ghosts.
        /// </summary>
        private static bool Solid(Player p)
        {
            int s = p.StateMachine.State;
            return p.Collidable
                && (s == Player.StNormal || s == Player.StClimb || s == Player.StDash);
        }

        public static void Update(Level level)
        {
            PopBubbles(level);

            for (int i = 0; i < Coop.Slots; i++)
                if (grace[i] > 0f)
                    grace[i] -= Engine.DeltaTime;

            for (int a = 0; a < Coop.Slots; a++)
            {
                for (int b = a + 1; b < Coop.Slots; b++)
                {
                    // This ticks before the activity check, so a pair's cooldown still runs out
                    // while a slot is inactive.
                    if (cooldown[a, b] > 0f)
                        cooldown[a, b] -= Engine.DeltaTime;

                    if (!Coop.SlotActive(a, level) || !Coop.SlotActive(b, level))
                        continue;

                    Player pa = Coop.Players[a], pb = Coop.Players[b];

                    // Parting, or losing collidability, is the only thing that ends a ghost
                    // overlap.
                    if (!pa.Collidable || !pb.Collidable || !pa.CollideCheck(pb))
                    {
                        ghost[a, b] = false;
                        continue;
                    }

                    bool grounded = Solid(pa) && Solid(pb);
                    bool mercy = grace[a] > 0f || grace[b] > 0f;

                    // Marking the pair here keeps it passable even after grace ends, as long as
                    // the bodies stay overlapped.
                    if (!grounded || mercy)
                    {
                        ghost[a, b] = true;
                        continue;
                    }

                    if (ghost[a, b])
                        continue; // still sorting out an overlap from before

                    Resolve(level, a, pa, b, pb);
                }
            }
        }

        // A live partner drifting through a bubble pops it.
        private static void PopBubbles(Level level)
        {
            for (int i = 0; i < Coop.Slots; i++)
            {
                Player p = Coop.Players[i];
                PlayerInfo info = Coop.Info(p);
                if (info == null || info.Mode != CoopMode.Bubble || !Coop.Alive(p, level) || !Coop.CanPop(level, p, info))
                    continue;

                for (int j = 0; j < Coop.Slots; j++)
                {
                    if (j == i || !Coop.SlotActive(j, level))
                        continue;
                    Player q = Coop.Players[j];
                    if (!Solid(q) || Vector2.DistanceSquared(q.Center, p.Center) >= PopReach * PopReach)
                        continue;

                    Coop.TryPop(level, p, info, Coop.Partner(p, level));
                    break;
                }
            }
        }

        private static void Resolve(Level level, int a, Player pa, int b, Player pb)
        {
            // Overlap of the two boxes. For example, a spanning 0 to 8 and b spanning 6 to 14
            // gives penX = 2.
            float penX = Math.Min(pa.Right, pb.Right) - Math.Max(pa.Left, pb.Left);
            float penY = Math.Min(pa.Bottom, pb.Bottom) - Math.Max(pa.Top, pb.Top);

            if (penX <= 0f || penY <= 0f)
                return;

            // The shallower axis decides. Equal depths count as stacked.
            if (penY <= penX)
                Stacked(level, a, pa, b, pb, penY);
            else
                SideBySide(level, a, pa, b, pb, penX);
        }

        private static void Stacked(Level level, int a, Player pa, int b, Player pb, float pen)
        {
            // When centers are level, the lower slot index is treated as the upper body.
            bool aAbove = pa.CenterY < pb.CenterY || (pa.CenterY == pb.CenterY && a < b);
            Player upper = aAbove ? pa : pb;
            Player lower = aAbove ? pb : pa;

            // A grounded or climbing upper body pushes the lower one down.
            if (upper.onGround || upper.StateMachine.State == Player.StClimb)
            {
                // Rounded up, so a 2.3 overlap moves the lower body down 3 pixels.
                lower.MoveVExact((int)Math.Ceiling(pen));
                if (lower.Speed.Y < 0f)
                {
                    lower.Speed.Y = 0f;
                    // Zeroing both the rise and varJumpTimer stops the lower body from continuing
                    // upward into the one above.
                    lower.varJumpTimer = 0f;
                }
                return;
            }

            // Airborne: falling on a head boops it.
            if (upper.Speed.Y < lower.Speed.Y || cooldown[a, b] > 0f)
                return;

            // Set before the bounce, so the pair cannot boop twice within 0.12 seconds.
            cooldown[a, b] = 0.12f;
            // Bounce runs with the upper body's slot pushed. The finally block pops it only if
            // Push returned true, even when Bounce throws.
            bool push = CoopInput.Push(aAbove ? a : b);
            try
            {
                upper.Bounce(lower.Top);
            }
            finally
            {
                if (push) CoopInput.Pop();
            }

            lower.Sprite.Scale = new Vector2(1.4f, 0.6f);
            Audio.Play("event:/game/general/thing_booped", upper.Position);
            Dust.Burst(upper.BottomCenter, -MathHelper.PiOver2, 4);
        }

        private static void SideBySide(Level level, int a, Player pa, int b, Player pb, float penX)
        {
            // dir is +1 when a is right of b, so moving a by +dir and b by -dir always pulls them
            // apart.
            int dir = Math.Sign(pa.CenterX - pb.CenterX);
            if (dir == 0)
                dir = a < b ? -1 : 1;

            // Positive when they move toward each other. With dir = 1, pa.Speed.X = -50 and
            // pb.Speed.X = 0, closing is 50 and a counts as the pusher.
            float closing = (pb.Speed.X - pa.Speed.X) * dir;
            bool aPush = closing > 0f && pa.Speed.X * dir < 0f;
            bool bPush = closing > 0f && pb.Speed.X * dir > 0f;
            // A plough needs a pushing dash attack faster than 150 horizontally.
            bool aPlough = aPush && pa.DashAttacking && Math.Abs(pa.Speed.X) > 150f;
            bool bPlough = bPush && pb.DashAttacking && Math.Abs(pb.Speed.X) > 150f;

            int total = (int)Math.Ceiling(penX);
            int da, db;

            if (aPlough || bPlough)
            {
                // Dash impact: split the overlap and knock both apart.
                pa.MoveHExact(dir * (total - total / 2));
                // The odd pixel goes to a, so total 5 moves a 3 and b 2.
                pb.MoveHExact(-dir * (total / 2));
                // Separation always happens, but the knock, sound and burst wait for the cooldown.
                if (cooldown[a, b] <= 0f)
                {
                    cooldown[a, b] = 0.2f;
                    Knock(pa, dir);
                    Knock(pb, -dir);
                    Vector2 at = (pa.Center + pb.Center) * 0.5f;
                    Audio.Play("event:/game/general/thing_booped", at);
                    level.Displacement.AddBurst(at, 0.25f, 4f, 28f, 0.3f, null, null);
                }
                return;
            }

            // Only one is moving in: all the room goes to the mover,
            // the waiting body stays exactly where it is.
            if (aPush && !bPush)
            {
                da = total;
                db = 0;
            }
            else if (bPush && !aPush)
            {
                da = 0;
                db = total;
            }
            else
            {
                // Neither or both pushing: the overlap is split, with the odd pixel going to a.
                da = total - total / 2;
                db = total / 2;
            }

            if (da > 0 && pa.MoveHExact(dir * da))
                db = total; // a was blocked, so b takes the whole overlap
            if (db > 0)
                pb.MoveHExact(-dir * db);

            // Two bodies pushing into each other both stop dead.
            if (aPush && bPush)
            {
                pa.Speed.X = 0f;
                pb.Speed.X = 0f;
            }
            else if (aPush)
            {
                // The pusher keeps b's speed only if b is moving away in the same direction.
                // Otherwise it stops.
                pa.Speed.X = pb.Speed.X * dir < 0f ? pb.Speed.X : 0f;
            }
            else if (bPush)
            {
                pb.Speed.X = pa.Speed.X * dir > 0f ? pa.Speed.X : 0f;
            }
        }

        private static void Knock(Player p, int dir)
        {
            // A dashing body is switched to the normal state before its speed is overwritten.
            if (p.StateMachine.State == Player.StDash)
                p.StateMachine.State = Player.StNormal;

            p.Speed.X = dir * KnockSpeed;
            // Climbing bodies get the sideways speed but no upward hop.
            if (p.StateMachine.State != Player.StClimb)
                p.Speed.Y = Math.Min(p.Speed.Y, KnockHop);

            p.Sprite.Scale = new Vector2(0.7f, 1.3f);
        }
    }
}
