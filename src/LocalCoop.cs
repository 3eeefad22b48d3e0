/*
 * Two option sets: one for handling deaths, one for a player's co-op state.
 */
namespace Celeste.Mod.LocalCoop;

public enum DeathModes
{
    RoomStart,
    RestartTogether,
}

public enum CoopMode
{
    Active,
    Bubble,
    Tucked,
}
