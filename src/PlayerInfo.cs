/*
 * Holds one co-op player's state: slot, hair color, current mode with its timers, join and drop
 * flags, and an optional home position.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LocalCoop
{
    public class PlayerInfo
    {
        public int Slot;
        public Color Hair = Color.White;

        public CoopMode Mode;
        public float ModeTime;
        public float OffscreenTime;
        public float ReleaseWait;
        public bool AutoDrop;
        public bool Joining;
        public Vector2? Home;
    }
}
