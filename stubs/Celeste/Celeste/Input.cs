/*
 * Stand-in for the game's input statics, settings and save data: Celeste.Input built from the
 * bindings in Settings (default keys and pad buttons), GrabModes, and SaveData with its assists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

/// <summary>
/// Builds the game's input state from bound keys and pad buttons. Settings.Instance holds one
/// Binding per action, and Make sorts each argument into a key or a pad button. Input.Initialize
/// deregisters any earlier virtual inputs, then wraps those bindings in axes, joysticks and buttons
/// on the pad numbered by gamepad. The static constructor runs Initialize on first use; when
/// Settings.Instance is null, nothing new is built. GuiButton picks a prompt texture from GFX.Gui,
/// and SaveData carries just the Invincible and MirrorMode assists.
/// </summary>
public enum GrabModes {
    Hold,
    Toggle,
}

/// <summary>The bindings the game reads. Empty bindings (the *Only ones) never trigger.</summary>
public class Settings {
    public static Settings Instance = new Settings();

    public GrabModes GrabMode = GrabModes.Hold;

    public Binding Left = Make(Buttons.DPadLeft, Buttons.LeftThumbstickLeft, Keys.Left);
    public Binding Right = Make(Buttons.DPadRight, Buttons.LeftThumbstickRight, Keys.Right);
    public Binding Up = Make(Buttons.DPadUp, Buttons.LeftThumbstickUp, Keys.Up);
    public Binding Down = Make(Buttons.DPadDown, Buttons.LeftThumbstickDown, Keys.Down);
    public Binding LeftMoveOnly = new Binding(), RightMoveOnly = new Binding(), UpMoveOnly = new Binding(), DownMoveOnly = new Binding();
    public Binding LeftDashOnly = new Binding(), RightDashOnly = new Binding(), UpDashOnly = new Binding(), DownDashOnly = new Binding();
    public Binding MenuLeft = Make(Buttons.DPadLeft, Buttons.LeftThumbstickLeft, Keys.Left);
    public Binding MenuRight = Make(Buttons.DPadRight, Buttons.LeftThumbstickRight, Keys.Right);
    public Binding MenuUp = Make(Buttons.DPadUp, Buttons.LeftThumbstickUp, Keys.Up);
    public Binding MenuDown = Make(Buttons.DPadDown, Buttons.LeftThumbstickDown, Keys.Down);

    public Binding Jump = Make(Buttons.A, Keys.C);
    public Binding Dash = Make(Buttons.X, Buttons.B, Keys.X);
    public Binding Talk = Make(Buttons.B, Keys.X);
    public Binding Grab = Make(Buttons.RightShoulder, Buttons.Y, Keys.Z);
    public Binding DemoDash = Make(Buttons.RightTrigger, Keys.LeftControl);
    public Binding Confirm = Make(Buttons.A, Keys.C, Keys.Enter);
    public Binding Cancel = Make(Buttons.B, Keys.X, Keys.Back);
    public Binding Pause = Make(Buttons.Start, Keys.Enter, Keys.Escape);
    public Binding Journal = Make(Buttons.LeftTrigger, Keys.Tab);

    static Binding Make(params object[] inputs) {
        Binding binding = new Binding();
        foreach (object input in inputs)
            if (input is Keys key)
                binding.Add(key);
            else
                binding.Add((Buttons)input);
        return binding;
    }
}

/// <summary>
/// The game's own inputs, on pad `gamepad` (the keyboard answers for any pad). Built on first use
/// and again by Initialize, which the stand-in loader calls before the mod's OnInputInitialize.
/// </summary>
public static class Input {
    public static VirtualIntegerAxis MoveX, MoveY, GliderMoveY;
    public static VirtualJoystick Aim, Feather;
    public static VirtualButton Jump, Dash, Talk, Grab, CrouchDash, MenuConfirm;
    public static Vector2 LastAim = Vector2.UnitX;
    public static bool grabToggle;
    public static int gamepad;

    static Input() {
        Initialize();
    }

    public static void Initialize() {
        Deregister();
        Settings s = Settings.Instance;
        if (s == null)
            return;
        MoveX = new VirtualIntegerAxis(s.Left, s.LeftMoveOnly, s.Right, s.RightMoveOnly, gamepad, 0.3f);
        MoveY = new VirtualIntegerAxis(s.Up, s.UpMoveOnly, s.Down, s.DownMoveOnly, gamepad, 0.7f);
        GliderMoveY = new VirtualIntegerAxis(s.Up, s.UpMoveOnly, s.Down, s.DownMoveOnly, gamepad, 0.3f);
        Aim = new VirtualJoystick(s.Up, s.UpDashOnly, s.Down, s.DownDashOnly, s.Left, s.LeftDashOnly, s.Right, s.RightDashOnly, gamepad, 0.25f);
        Feather = new VirtualJoystick(s.Up, s.UpMoveOnly, s.Down, s.DownMoveOnly, s.Left, s.LeftMoveOnly, s.Right, s.RightMoveOnly, gamepad, 0.25f);
        Jump = new VirtualButton(s.Jump, gamepad, 0.08f, 0.2f);
        Dash = new VirtualButton(s.Dash, gamepad, 0.08f, 0.2f);
        Talk = new VirtualButton(s.Talk, gamepad, 0.08f, 0.2f);
        Grab = new VirtualButton(s.Grab, gamepad, 0f, 0.2f);
        CrouchDash = new VirtualButton(s.DemoDash, gamepad, 0.08f, 0.2f);
        MenuConfirm = new VirtualButton(s.Confirm, gamepad, 0f, 0.2f);
    }

    public static void Deregister() {
        MoveX?.Deregister(); MoveY?.Deregister(); GliderMoveY?.Deregister();
        Aim?.Deregister(); Feather?.Deregister();
        Jump?.Deregister(); Dash?.Deregister(); Talk?.Deregister(); Grab?.Deregister();
        CrouchDash?.Deregister(); MenuConfirm?.Deregister();
    }

    /// <summary>
    /// The prompt for a button from GFX.Gui: "controls/pad/&lt;Buttons&gt;" when its pad is attached
    /// and it has pad buttons, else "controls/keyboard/&lt;Keys&gt;" (blank placeholder if no art).
    /// </summary>
    public static MTexture GuiButton(VirtualButton button) {
        Binding binding = button.Binding;
        int pad = button.GamepadIndex;
        bool onPad = pad >= 0 && pad < MInput.GamePads.Length && MInput.GamePads[pad].Attached;
        if (onPad && binding.Controller.Count > 0)
            return GFX.Gui["controls/pad/" + binding.Controller[0]];
        if (binding.Keyboard.Count > 0)
            return GFX.Gui["controls/keyboard/" + binding.Keyboard[0]];
        return binding.Controller.Count > 0 ? GFX.Gui["controls/pad/" + binding.Controller[0]] : GFX.Gui["controls/unbound"];
    }
}

public class SaveData {
    public static SaveData Instance = new SaveData();

    public Assists Assists;
}

public struct Assists {
    public bool Invincible;
    public bool MirrorMode;
}
