/*
 * Stand-in for Monocle's input: four pads and a keyboard whose state the harness sets, bindings
 * read through the On.Monocle.Binding hooks, and the virtual inputs the game builds from them.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

/// <summary>
/// Device state: the harness writes the live state (Press, Release, LeftStick, Attached); each
/// MInput.Update copies it into this frame's state and keeps the last frame's as previous, so a
/// press shows as Pressed for the one frame after it is made.
/// </summary>
public static class MInput {
    public static KeyboardData Keyboard = new KeyboardData();
    public static GamePadData[] GamePads = { new GamePadData(), new GamePadData(), new GamePadData(), new GamePadData() };
    internal static readonly List<VirtualInput> VirtualInputs = new List<VirtualInput>();

    /// <summary>Called by Engine.Step: rolls the devices, then updates every registered input.</summary>
    public static void Update() {
        Keyboard.Update();
        foreach (GamePadData pad in GamePads)
            pad.Update();
        foreach (VirtualInput input in VirtualInputs.ToArray())
            input.Update();
    }

    /// <summary>For the harness: every key and button up, sticks centred, every pad detached.</summary>
    public static void Clear() {
        Keyboard = new KeyboardData();
        for (int i = 0; i < GamePads.Length; i++)
            GamePads[i] = new GamePadData();
    }
}

public class KeyboardData {
    readonly HashSet<Keys> live = new HashSet<Keys>();
    HashSet<Keys> current = new HashSet<Keys>();
    HashSet<Keys> previous = new HashSet<Keys>();

    public void Press(Keys key) => live.Add(key);
    public void Release(Keys key) => live.Remove(key);

    public bool Check(Keys key) => current.Contains(key);
    public bool Pressed(Keys key) => current.Contains(key) && !previous.Contains(key);
    public bool Released(Keys key) => !current.Contains(key) && previous.Contains(key);

    internal void Update() {
        previous = current;
        current = new HashSet<Keys>(live);
    }
}

/// <summary>
/// One pad. Buttons are pressed by name; the left stick is a Vector2 (x right, y up, as XNA has
/// it) that makes LeftThumbstickLeft/Right/Up/Down count as down past the threshold asked.
/// </summary>
public class GamePadData {
    public bool Attached;
    public Vector2 LeftStick;

    readonly HashSet<Buttons> live = new HashSet<Buttons>();
    HashSet<Buttons> current = new HashSet<Buttons>();
    HashSet<Buttons> previous = new HashSet<Buttons>();
    Vector2 currentStick, previousStick;

    public void Press(Buttons button) => live.Add(button);
    public void Release(Buttons button) => live.Remove(button);

    public bool Check(Buttons button, float threshold = 0.5f) => Down(button, current, currentStick, threshold);
    public bool Pressed(Buttons button, float threshold = 0.5f) =>
        Down(button, current, currentStick, threshold) && !Down(button, previous, previousStick, threshold);
    public bool Released(Buttons button, float threshold = 0.5f) =>
        !Down(button, current, currentStick, threshold) && Down(button, previous, previousStick, threshold);

    static bool Down(Buttons button, HashSet<Buttons> held, Vector2 stick, float threshold) => button switch {
        Buttons.LeftThumbstickLeft => held.Contains(button) || stick.X < -threshold,
        Buttons.LeftThumbstickRight => held.Contains(button) || stick.X > threshold,
        Buttons.LeftThumbstickUp => held.Contains(button) || stick.Y > threshold,
        Buttons.LeftThumbstickDown => held.Contains(button) || stick.Y < -threshold,
        _ => held.Contains(button)
    };

    internal void Update() {
        previous = current;
        current = new HashSet<Buttons>(live);
        previousStick = currentStick;
        currentStick = LeftStick;
    }
}

/// <summary>
/// Keys and pad buttons that stand for one action. The keyboard answers for every pad index (a
/// keyboard player reads through a pad index too: CoopInput hands a keyboard slot an unattached
/// pad so that only its keys answer); a pad's buttons answer only on that pad, while attached.
/// </summary>
public class Binding {
    public List<Keys> Keyboard = new List<Keys>();
    public List<Buttons> Controller = new List<Buttons>();

    public bool Add(params Keys[] keys) {
        bool added = false;
        foreach (Keys key in keys)
            if (!Keyboard.Contains(key)) {
                Keyboard.Add(key);
                added = true;
            }
        return added;
    }

    public bool Add(params Buttons[] buttons) {
        bool added = false;
        foreach (Buttons button in buttons)
            if (!Controller.Contains(button)) {
                Controller.Add(button);
                added = true;
            }
        return added;
    }

    public bool Check(int gamepadIndex, float threshold) =>
        On.Monocle.Binding.CallCheck(this, gamepadIndex, threshold, (s, i, t) => s.orig_Check(i, t));
    public bool Pressed(int gamepadIndex, float threshold) =>
        On.Monocle.Binding.CallPressed(this, gamepadIndex, threshold, (s, i, t) => s.orig_Pressed(i, t));
    public bool Released(int gamepadIndex, float threshold) =>
        On.Monocle.Binding.CallReleased(this, gamepadIndex, threshold, (s, i, t) => s.orig_Released(i, t));

    bool orig_Check(int gamepadIndex, float threshold) {
        foreach (Keys key in Keyboard)
            if (MInput.Keyboard.Check(key))
                return true;
        GamePadData pad = Pad(gamepadIndex);
        if (pad != null)
            foreach (Buttons button in Controller)
                if (pad.Check(button, threshold))
                    return true;
        return false;
    }

    bool orig_Pressed(int gamepadIndex, float threshold) {
        foreach (Keys key in Keyboard)
            if (MInput.Keyboard.Pressed(key))
                return true;
        GamePadData pad = Pad(gamepadIndex);
        if (pad != null)
            foreach (Buttons button in Controller)
                if (pad.Pressed(button, threshold))
                    return true;
        return false;
    }

    bool orig_Released(int gamepadIndex, float threshold) {
        foreach (Keys key in Keyboard)
            if (MInput.Keyboard.Released(key))
                return true;
        GamePadData pad = Pad(gamepadIndex);
        if (pad != null)
            foreach (Buttons button in Controller)
                if (pad.Released(button, threshold))
                    return true;
        return false;
    }

    static GamePadData Pad(int index) =>
        index >= 0 && index < MInput.GamePads.Length && MInput.GamePads[index].Attached ? MInput.GamePads[index] : null;
}

/// <summary>Registers itself with MInput when made; Deregister stops its per-frame update.</summary>
public abstract class VirtualInput {
    protected VirtualInput() {
        MInput.VirtualInputs.Add(this);
    }

    public void Deregister() => MInput.VirtualInputs.Remove(this);

    public virtual void Update() {
    }
}

/// <summary>
/// Reads its binding live on GamepadIndex. Pressed is true on the press frame and for BufferTime
/// seconds after it, until ConsumeBuffer or ConsumePress.
/// </summary>
public class VirtualButton : VirtualInput {
    public Binding Binding;
    public int GamepadIndex;
    public float Threshold;
    public float BufferTime;
    float bufferCounter;
    bool consumed;

    public VirtualButton(Binding binding, int gamepadIndex, float bufferTime, float triggerThreshold) {
        Binding = binding;
        GamepadIndex = gamepadIndex;
        BufferTime = bufferTime;
        Threshold = triggerThreshold;
    }

    public override void Update() {
        consumed = false;
        bufferCounter -= Engine.DeltaTime;
        if (Binding.Pressed(GamepadIndex, Threshold))
            bufferCounter = BufferTime;
    }

    public bool Check => Binding.Check(GamepadIndex, Threshold);
    public bool Pressed => !consumed && (bufferCounter > 0f || Binding.Pressed(GamepadIndex, Threshold));
    public bool Released => Binding.Released(GamepadIndex, Threshold);

    /// <summary>Drops the press: Pressed stays false until the next press.</summary>
    public void ConsumeBuffer() {
        bufferCounter = 0f;
        consumed = true;
    }

    public void ConsumePress() => ConsumeBuffer();
}

/// <summary>-1, 0 or 1 from a negative and a positive side (each a binding and its alternative); both held gives 0.</summary>
public class VirtualIntegerAxis : VirtualInput {
    public Binding Negative, NegativeAlt, Positive, PositiveAlt;
    public int GamepadIndex;
    public float Threshold;

    public VirtualIntegerAxis(Binding negative, Binding negativeAlt, Binding positive, Binding positiveAlt, int gamepadIndex, float threshold) {
        Negative = negative;
        NegativeAlt = negativeAlt;
        Positive = positive;
        PositiveAlt = positiveAlt;
        GamepadIndex = gamepadIndex;
        Threshold = threshold;
    }

    public int Value => (Side(Positive, PositiveAlt) ? 1 : 0) - (Side(Negative, NegativeAlt) ? 1 : 0);

    bool Side(Binding a, Binding b) => a.Check(GamepadIndex, Threshold) || b.Check(GamepadIndex, Threshold);
}

/// <summary>A direction from up/down/left/right bindings (with alternatives): x right, y down, each -1, 0 or 1.</summary>
public class VirtualJoystick : VirtualInput {
    readonly VirtualIntegerAxis X, Y;
    int gamepadIndex;

    public VirtualJoystick(Binding up, Binding upAlt, Binding down, Binding downAlt, Binding left, Binding leftAlt,
            Binding right, Binding rightAlt, int gamepadIndex, float threshold) {
        X = new VirtualIntegerAxis(left, leftAlt, right, rightAlt, gamepadIndex, threshold);
        Y = new VirtualIntegerAxis(up, upAlt, down, downAlt, gamepadIndex, threshold);
        X.Deregister();
        Y.Deregister();
        this.gamepadIndex = gamepadIndex;
    }

    public int GamepadIndex {
        get => gamepadIndex;
        set => gamepadIndex = X.GamepadIndex = Y.GamepadIndex = value;
    }

    public Vector2 Value => new Vector2(X.Value, Y.Value);
}
