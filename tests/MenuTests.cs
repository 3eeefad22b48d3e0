/*
 * J2: the mod menu lists the five options from Dialog/English.txt, and a value chosen there takes effect in play.
 * J22: co-op switched off, or the last extra pad gone, leaves the first living player alone; on again seats the rest.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

/// <summary>
/// The options are read through ModMenu.Items and then checked by their effect on running levels.
/// Each scenario starts from Host.Fresh or Host.WithPads.
/// </summary>
public class MenuTests {
    /// <summary>
    /// Single throws when no item, or more than one, has that property name, so a renamed or
    /// duplicated setting fails here.
    /// </summary>
    static ModMenu.Item Option(string name) => ModMenu.Items(Host.Module).Single(i => i.Property.Name == name);

    [Fact]
    public void TheMenuOffersTheOptionsAndAChoiceTakesEffect() {
        Host.Fresh();
        var items = ModMenu.Items(Host.Module);
        // The labels are compared in order, so reordering the menu fails this check as surely as
        // renaming an option.
        Assert.Equal(new[] { "On Death", "Player Interaction", "Player 1 On Keyboard", "Enabled", "Max Players" },
            items.Select(i => i.Label));
        // These are the defaults: restart at room start on death, no interaction, player 1 on a
        // pad, co-op on, four players.
        Assert.Equal(new object[] { DeathModes.RoomStart, false, false, true, 4 }, items.Select(i => i.Value));
        // The subtext key comes from the lowercased property name, so MaxPlayers looks up
        // modoptions_localcoop_maxplayers_sub.
        foreach (var item in items)
            Assert.Equal(Dialog.Clean($"modoptions_localcoop_{item.Property.Name.ToLowerInvariant()}_sub"), item.Subtext);
        Assert.Equal(new object[] { 2, 3, 4 }, Option("MaxPlayers").Values);

        // MaxPlayers 2: of three extra pads only the first is seated.
        Option("MaxPlayers").Set(2);
        // Three extra pads are attached, but the summary's four entries show only the first two
        // slots with a non-negative value once MaxPlayers is 2.
        MInput.GamePads[1].Attached = MInput.GamePads[2].Attached = MInput.GamePads[3].Attached = true;
        Host.Step(2);
        Assert.Equal("0/1/-1/-1", CoopInput.Summary());
        Assert.NotNull(Host.P(1));
        Assert.Null(Host.P(2));

        // Player 1 on the keys: pad 0 joins and moves slot 1, the arrows move slot 0.
        Host.Fresh();
        Option("Player1OnKeyboard").Set(true);
        MInput.GamePads[0].Attached = true;
        Host.Seconds(2);
        // With the keyboard option, slot 0 reads -1 and the first pad, pad 0, goes to slot 1.
        Assert.Equal("-1/0/-1/-1", CoopInput.Summary());
        float x0 = Host.P(0).X, x1 = Host.P(1).X;
        MInput.GamePads[0].Press(Buttons.DPadRight);
        Host.Step(20);
        // Holding right on pad 0 must leave slot 0 where it was, because that pad now drives only
        // slot 1.
        Assert.Equal(x0, Host.P(0).X);
        Assert.True(Host.P(1).X > x1 + 5);
        MInput.GamePads[0].Release(Buttons.DPadRight);
        MInput.Keyboard.Press(Keys.Right);
        Host.Step(20);
        Assert.True(Host.P(0).X > x0 + 5);

        // PlayerInteraction on: two bodies put into each other are shoved apart.
        Host.WithPads(1);
        Option("PlayerInteraction").Set(true);
        Host.Seconds(2);
        // The bodies overlap at 4 px apart, and a single step must leave at least 8 px between
        // them.
        Host.P(1).Position = Host.P(0).Position + new Vector2(4, 0);
        Host.Step();
        Assert.True(Host.P(1).X - Host.P(0).X >= 8);

        // OnDeath RestartTogether: a partner's death reloads the room for everyone.
        Host.WithPads(1);
        Option("OnDeath").Set(DeathModes.RestartTogether);
        Host.Seconds(2);
        // A room reload replaces slot 0's Player object, so NotSame shows the whole room
        // restarted, not just the partner.
        Player first = Host.P(0);
        Host.P(1).Die(Vector2.UnitX);
        Host.Seconds(1.5f);
        Assert.NotSame(first, Host.P(0));
    }

    [Fact]
    public void SwitchedOffOrPadlessTheFirstPlayerStaysAlone() {
        // The room holds one Refill, and the count of three after two pads join shows one copy per
        // extra player.
        Level level = Host.Fresh(l => { Host.Room(l); l.Add(new Refill(new Vector2(200, 120), false, false)); });
        VirtualButton jump = Input.Jump;
        MInput.GamePads[1].Attached = MInput.GamePads[2].Attached = true;
        Host.Seconds(2);
        Player first = Host.P(0), second = Host.P(1);
        Assert.Equal(3, level.Entities.OfType<Refill>().Count());
        // Player 1 is bubbled first, so switching off must bring it back collidable and visible
        // with no co-op info left.
        Coop.EnterBubble(level, first, Host.Info(0));

        Host.Settings.Enabled = false;
        Host.Step();
        Assert.False(Coop.Running);
        Assert.Same(level, first.Scene);
        Assert.True(first.Collidable && first.Visible);
        Assert.Null(Coop.Info(first));
        Assert.Null(second.Scene);
        Assert.Single(level.Entities.OfType<Refill>());
        Assert.Null(Coop.Context);
        // Jump must be the same VirtualButton object captured before any pad joined.
        Assert.Same(jump, Input.Jump);

        Host.Settings.Enabled = true;
        Host.Step(2);
        // Switching back on keeps the surviving Player in slot 0 and seats both attached pads
        // again.
        Assert.Same(first, Host.P(0));
        Assert.NotNull(Host.P(1));
        Assert.NotNull(Host.P(2));

        // The pads go: past their grace co-op ends again.
        MInput.GamePads[1].Attached = MInput.GamePads[2].Attached = false;
        // Co-op is still running 1.5 s after the pads go and has ended by 2.1 s, which bounds the
        // grace period.
        Host.Seconds(1.5f);
        Assert.True(Coop.Running);
        Host.Seconds(0.6f);
        Assert.False(Coop.Running);
        Assert.Same(level, first.Scene);
    }

    [Fact]
    public void ShutdownKeepsSlotZeroElseTheLowestLivingSlot() {
        Level level = Host.WithPads(1, 2);
        Player first = Host.P(0), second = Host.P(1);
        Coop.Shutdown(level);
        // Entity removal waits for the list update, so Scene is checked only after UpdateLists.
        level.Entities.UpdateLists();
        Assert.Same(level, first.Scene);
        Assert.Null(second.Scene);

        level = Host.WithPads(1, 2);
        first = Host.P(0);
        second = Host.P(1);
        Player third = Host.P(2);
        // Slot 0 is dead and slot 1 is in a bubble, so the lowest living slot, 1, is kept and
        // brought out of its bubble.
        Coop.EnterBubble(level, second, Host.Info(1));
        first.Die(Vector2.UnitX);
        Coop.Shutdown(level);
        level.Entities.UpdateLists();
        Assert.Same(level, second.Scene);
        Assert.True(second.Collidable && second.Visible);
        Assert.Null(Coop.Info(second));
        Assert.Null(third.Scene);
        Assert.False(Coop.Running);
    }

    [Fact]
    public void MaxPlayersIsClampedToTwoToFour() {
        Host.Fresh();
        // The clamp maps 1 to 2, keeps 3, and maps 9 to 4.
        Host.Settings.MaxPlayers = 1;
        Assert.Equal(2, Coop.MaxPlayers);
        Host.Settings.MaxPlayers = 3;
        Assert.Equal(3, Coop.MaxPlayers);
        Host.Settings.MaxPlayers = 9;
        Assert.Equal(4, Coop.MaxPlayers);
        // The settings are restored before the assert, so a failure can't leave later tests with
        // no settings.
        Host.Module._Settings = null;
        int missing = Coop.MaxPlayers;
        Host.Module._Settings = new LocalCoopSettings();
        Assert.Equal(4, missing);
    }
}
