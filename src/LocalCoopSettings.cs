/*
 * Options shown in the mod menu, each with a localisation key for its subtext. The defaults are
 * coming back at the room's start on death, no player interaction, player one not on keyboard, coop
 * enabled and up to four players.
 */
namespace Celeste.Mod.LocalCoop;

public class LocalCoopSettings : EverestModuleSettings {
    /// <summary>What the fallen do while the surviving player carries on.</summary>
    [SettingSubText("modoptions_localcoop_ondeath_sub")]
    public DeathModes OnDeath { get; set; } = DeathModes.RoomStart;

    [SettingSubText("modoptions_localcoop_playerinteraction_sub")]
    public bool PlayerInteraction { get; set; } = false;

    [SettingSubText("modoptions_localcoop_player1onkeyboard_sub")]
    public bool Player1OnKeyboard { get; set; } = false;

    [SettingSubText("modoptions_localcoop_enabled_sub")]
    public bool Enabled { get; set; } = true;

    /// <summary>How many play at once, player one included.</summary>
    [SettingRange(2, 4)]
    [SettingSubText("modoptions_localcoop_maxplayers_sub")]
    public int MaxPlayers { get; set; } = 4;
}
