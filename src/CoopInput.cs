/*
 * Keeps one set of virtual inputs per player slot and lends a set to Celeste's global Input while
 * that player's code runs. Slot 0 is built from the keyboard half of Celeste's bindings and slots
 * 1 to 3 from the pad half. Tick binds slots 1 to 3 to attached pads other than P1's and lets a
 * pad go after it has been missing for DropoutGrace seconds. Push saves Input's fields in saved
 * and installs a slot's set, and Pop writes back the set's aim and grab toggle and restores the
 * saved fields. A second Push fails until Pop runs, and Tick, FrameUpdate and PauseGuard do
 * nothing until Initialize has built the sets.
 */
using System.Text;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.LocalCoop {
	public static class CoopInput {
		/// <summary>
		/// picks which half of a Celeste binding a set is built from
		/// </summary>
		private delegate Binding Filter(Binding source);

		private const int MaxSlots = Coop.Slots;

		// seconds of its pad being gone before a slot gives up and lets go, so the
		// pad can be offered to an added player
		private const float DropoutGrace = 2f;

		/// <summary>
		/// the set currently installed in Input, null while Celeste's own inputs are in place
		/// </summary>
		private static Set current;

		public static bool AnyReady { get; private set; }
		// whether Celeste's P1 plays on the keyboard
		private static bool KeyboardP1 => LocalCoopModule.Settings != null && LocalCoopModule.Settings.Player1OnKeyboard;
		// the pad Celeste's P1 reads, also while a set is pushed
		private static int BasePad => current == null ? Input.gamepad : saved.Pad;

		// slot 0 is the keyboard set; the rest follow whichever pads are assigned
		private static readonly Set[] sets = new Set[MaxSlots];
		/// <summary>
		/// -1 means no pad; index 0 is never assigned because slot 0 follows Celeste's own P1
		/// </summary>
		private static readonly int[] slotPad = new int[] { -1, -1, -1, -1 };
		/// <summary>
		/// seconds each slot's pad has been missing, reset to 0 while present or when newly
		/// assigned
		/// </summary>
		private static readonly float[] detached = new float[MaxSlots];
		public static bool Ready(int slot) => slot > 0 && slot < MaxSlots && slotPad[slot] >= 0;
		/// <summary>
		/// slot 0 gives -1 when P1 is on the keyboard, else P1's pad; slots past the array give -1
		/// </summary>
		public static int PadOf(int slot) => slot == 0 ? (KeyboardP1 ? -1 : BasePad) : slot >= MaxSlots ? -1 : slotPad[slot];
		/// <summary>
		/// one pad index per slot joined by slashes, e.g. keyboard P1 with pads 1 and 2 in slots 1
		/// and 2 gives -1/1/2/-1
		/// </summary>
		public static string Summary() {
			StringBuilder builder = new StringBuilder();
			for (int s = 0; s < MaxSlots; s++)
				builder.Append(s == 0 ? "" : "/").Append(PadOf(s));
			return builder.ToString();
		}
		private class Set {
			public VirtualIntegerAxis MoveX;
			public VirtualIntegerAxis MoveY;
			public VirtualIntegerAxis GliderMoveY;
			public VirtualJoystick Aim;
			public VirtualJoystick Feather;
			public VirtualButton Jump;
			public VirtualButton Dash;
			public VirtualButton Talk;
			public VirtualButton Grab;
			public VirtualButton CrouchDash;
			public bool GrabToggle;
			public int Pad;
			public Vector2 LastAim = Vector2.UnitX;

			/// <summary>
			/// retargets every input of the set to a pad without rebuilding its bindings
			/// </summary>
			public void SetPad(int pad) {
				Pad = pad;
				MoveX.GamepadIndex = pad; MoveY.GamepadIndex = pad; GliderMoveY.GamepadIndex = pad;
				Aim.GamepadIndex = pad; Feather.GamepadIndex = pad;
				Jump.GamepadIndex = pad; Dash.GamepadIndex = pad; Talk.GamepadIndex = pad;
				Grab.GamepadIndex = pad; CrouchDash.GamepadIndex = pad;
			}

			/// <summary>
			/// each input is unregistered from MInput, skipping any that were never built
			/// </summary>
			public void Deregister() {
				MoveX?.Deregister(); MoveY?.Deregister(); GliderMoveY?.Deregister();
				Aim?.Deregister(); Feather?.Deregister();
				Jump?.Deregister(); Dash?.Deregister(); Talk?.Deregister();
				Grab?.Deregister(); CrouchDash?.Deregister();
			}
		}

		// pad half of the bindings, keys half
		private static Binding PadOnly(Binding source) {
			// null or pad-less sources give an empty binding, which never triggers
			Binding result = new Binding();
			if (source?.Controller is { Count: > 0 } pad)
				result.Add(pad.ToArray());
			return result;
		}
		private static Binding KeysOnly(Binding source) {
			Binding result = new Binding();
			if (source?.Keyboard is { Count: > 0 } keys)
				result.Add(keys.ToArray());
			return result;
		}

		/// <summary>
		/// holds Celeste's own Input fields between Push and Pop; only its fields are used and its
		/// inputs are never built here
		/// </summary>
		private static readonly Set saved = new Set();

		/// <summary>
		/// bindings are read from Settings at build time, so rebinds take effect only when
		/// Initialize rebuilds the sets; Grab is the only button with a zero first argument after
		/// the pad, where the others pass 0.08
		/// </summary>
		private static Set Build(Filter f, int pad) {
			Settings settings = Settings.Instance;
			return new Set {
				Pad = pad,
				MoveX = new VirtualIntegerAxis(f(settings.Left), f(settings.LeftMoveOnly), f(settings.Right), f(settings.RightMoveOnly), pad, 0.3f),
				MoveY = new VirtualIntegerAxis(f(settings.Up), f(settings.UpMoveOnly), f(settings.Down), f(settings.DownMoveOnly), pad, 0.7f),
				GliderMoveY = new VirtualIntegerAxis(f(settings.Up), f(settings.UpMoveOnly), f(settings.Down), f(settings.DownMoveOnly), pad, 0.3f),
				Aim = new VirtualJoystick(f(settings.Up), f(settings.UpDashOnly), f(settings.Down), f(settings.DownDashOnly), f(settings.Left), f(settings.LeftDashOnly), f(settings.Right), f(settings.RightDashOnly), pad, 0.25f),
				Feather = new VirtualJoystick(f(settings.Up), f(settings.UpMoveOnly), f(settings.Down), f(settings.DownMoveOnly), f(settings.Left), f(settings.LeftMoveOnly), f(settings.Right), f(settings.RightMoveOnly), pad, 0.25f),
				Jump = new VirtualButton(f(settings.Jump), pad, 0.08f, 0.2f),
				Dash = new VirtualButton(f(settings.Dash), pad, 0.08f, 0.2f),
				Talk = new VirtualButton(f(settings.Talk), pad, 0.08f, 0.2f),
				Grab = new VirtualButton(f(settings.Grab), pad, 0f, 0.2f),
				CrouchDash = new VirtualButton(f(settings.DemoDash), pad, 0.08f, 0.2f)
			};
		}

		public static void Initialize() {
			// drops any pushed set and the old sets first, so reinitialising after a rebind leaves
			// no stale inputs registered
			Deregister();
			if (Settings.Instance == null)
				return;

			// the keys as Celeste has them now
			sets[0] = Build(KeysOnly, 0);
			for (int slot = 1; slot < MaxSlots; slot++)
				sets[slot] = Build(PadOnly, slotPad[slot] >= 0 ? slotPad[slot] : 0);
		}

		public static void Deregister() {
			Pop();
			for (int s = 0; s < MaxSlots; s++) {
				sets[s]?.Deregister();
				sets[s] = null;
			}
		}

		private static int SlotOfPad(int pad) {
			for (int s = 1; s < MaxSlots; s++)
				if (slotPad[s] == pad)
					return s;
			return -1;
		}

		// slot 0 keeps Celeste's own P1; slot 1..3 are filled by any other
		// attached pad
		public static void Tick() {
			if (sets[1] == null) {
				AnyReady = false;
				return;
			}
			// read once up front so the whole pass sees one consistent P1 setup
			bool keyboardP1 = KeyboardP1;
			int basePad = BasePad;
			// slots at or above Coop.MaxPlayers are neither kept nor filled
			int wanted = Coop.MaxPlayers;

			// a held pad that disappeared: the slot keeps it for a short grace
			for (int slot = 1; slot < MaxSlots; slot++) {
				int pad = slotPad[slot];
				if (pad < 0)
					continue;
				// a slot over the max loses its pad too
				bool present = slot < wanted && MInput.GamePads[pad].Attached
					&& (keyboardP1 || pad != basePad);
				// e.g. a pad unplugged for 1.5 s keeps its slot and resumes if replugged; at 2 s
				// the slot is freed
				detached[slot] = present ? 0f : detached[slot] + Engine.RawDeltaTime;
				if (detached[slot] >= DropoutGrace)
					slotPad[slot] = -1;
			}
			// each attached pad that is neither P1's nor already held takes the lowest free slot
			// below wanted; a pad finding none stays unassigned until a later Tick
			for (int pad = 0; pad < MInput.GamePads.Length; pad++) {
				if (!MInput.GamePads[pad].Attached)
					continue;
				if (!keyboardP1 && pad == basePad)
					continue;
				if (SlotOfPad(pad) >= 0)
					continue;
				for (int free = 1; free < wanted; free++) {
					if (slotPad[free] >= 0)
						continue;
					slotPad[free] = pad;
					detached[free] = 0f;
					sets[free].SetPad(pad);
					break;
				}
			}

			bool any = false;
			for (int slot = 1; slot < MaxSlots; slot++)
				any |= slotPad[slot] >= 0;
			AnyReady = any;
		}

		/// <summary>
		/// -1 turns redirection in Solo off
		/// </summary>
		public static int SoloSlot = -1;

		// per-set mirror of the grab toggle in Celeste's Input.FrameUpdate, which
		// only writes the single grabToggle global
		public static void FrameUpdate() {
			// runs only in toggle grab mode; each of the four sets flips its own toggle on its own
			// Grab press
			if (sets[1] == null || Settings.Instance.GrabMode != GrabModes.Toggle)
				return;
			for (int slot = 0; slot < MaxSlots; slot++)
				if (sets[slot].Grab.Pressed)
					sets[slot].GrabToggle = !sets[slot].GrabToggle;
		}

		private static bool wasPaused;

		// drop the other slots' Jump and Dash presses on unpause, so a press
		// from the pause menu does not carry into the level
		public static void PauseGuard(Level level) {
			if (sets[1] == null)
				return;
			// the pause is recorded here and the presses are dropped on the first call after
			// unpausing, only once
			if (level.Paused) {
				wasPaused = true;
				return;
			}
			if (!wasPaused)
				return;
			wasPaused = false;
			for (int slot = 1; slot < MaxSlots; slot++) {
				sets[slot].Jump.ConsumePress();
				sets[slot].Dash.ConsumePress();
			}
		}

		// the bindings that serve both players: the menu, the pause, the journal
		public static bool IsSharedBinding(Binding binding) {
			// compares references, so only the Settings binding objects themselves count, not
			// other bindings with the same keys
			Settings settings = Settings.Instance;
			return settings != null && (
				binding == settings.Confirm || binding == settings.Cancel || binding == settings.Pause ||
				binding == settings.MenuLeft || binding == settings.MenuRight || binding == settings.MenuUp || binding == settings.MenuDown ||
				binding == settings.Journal);
		}

		// whether a shared binding read on P1's pad is shared with the other players
		public static bool Shares(Binding binding, int gamepadIndex)
			=> sets[1] != null && AnyReady && Coop.On && gamepadIndex == BasePad && IsSharedBinding(binding);

		// while SoloSlot is set, a shared binding read on P1's pad is read from
		// that slot's pad instead (an unused pad for the keyboard)
		public static bool Solo(Binding binding, int gamepadIndex, out int pad) {
			// the out value defaults to the given pad, so a false return leaves the read unchanged
			pad = gamepadIndex;
			if (SoloSlot < 0 || sets[1] == null || !AnyReady || !Coop.On || gamepadIndex != BasePad || !IsSharedBinding(binding))
				return false;
			// with slot 0 on the keyboard PadOf gives -1, and an unattached pad is used so no pad
			// answers
			pad = PadOf(SoloSlot);
			if (pad < 0)
				pad = UnusedPad();
			return true;
		}

		// the bubble button: Tab on the keyboard for slot 0, Back on the slot's pad
		public static bool BubblePressed(int slot) {
			// Tab counts only for slot 0; the range check keeps a -1 from PadOf off the pad array
			if (slot == 0 && MInput.Keyboard.Pressed(Keys.Tab))
				return true;
			int pad = PadOf(slot);
			return pad >= 0 && pad < MInput.GamePads.Length && MInput.GamePads[pad].Attached
				&& MInput.GamePads[pad].Pressed(Buttons.Back);
		}
		public static bool BubbleHeld(int slot) {
			if (slot == 0 && MInput.Keyboard.Check(Keys.Tab))
				return true;
			int pad = PadOf(slot);
			return pad >= 0 && pad < MInput.GamePads.Length && MInput.GamePads[pad].Attached
				&& MInput.GamePads[pad].Check(Buttons.Back);
		}

		// a pad index nothing is attached to, so a pushed keyboard set reads no pad
		private static int UnusedPad() {
			// scans from the highest index down; when every pad is attached the last index is
			// returned even though a pad answers there
			for (int i = MInput.GamePads.Length - 1; i >= 0; i--)
				if (!MInput.GamePads[i].Attached)
					return i;
			return MInput.GamePads.Length - 1;
		}

		// route Celeste's Input through a slot's set until Pop: slot 0 only when
		// P1 is on the keyboard, the other slots only while they hold a pad
		public static bool Push(int slot) {
			// a second Push before Pop returns false and leaves the first set installed
			if (current != null || slot < 0 || slot >= MaxSlots)
				return false;
			Set set;
			if (slot == 0) {
				set = KeyboardP1 ? sets[0] : null;
				// only Pad is changed, not the inputs, so Input.gamepad points at an unattached
				// pad while slot 0 is pushed
				if (set != null)
					set.Pad = UnusedPad();
			} else {
				set = slotPad[slot] >= 0 ? sets[slot] : null;
			}
			if (set == null)
				return false;

			current = set;
			// keep Celeste's own inputs so Pop can restore them
			saved.MoveX = Input.MoveX;
			saved.MoveY = Input.MoveY;
			saved.GliderMoveY = Input.GliderMoveY;
			saved.Aim = Input.Aim;
			saved.Feather = Input.Feather;
			saved.Jump = Input.Jump;
			saved.Dash = Input.Dash;
			saved.Talk = Input.Talk;
			saved.Grab = Input.Grab;
			saved.CrouchDash = Input.CrouchDash;
			saved.LastAim = Input.LastAim;
			saved.GrabToggle = Input.grabToggle;
			saved.Pad = Input.gamepad;

			Input.MoveX = set.MoveX;
			Input.MoveY = set.MoveY;
			Input.GliderMoveY = set.GliderMoveY;
			Input.Aim = set.Aim;
			Input.Feather = set.Feather;
			Input.Jump = set.Jump;
			Input.Dash = set.Dash;
			Input.Talk = set.Talk;
			Input.Grab = set.Grab;
			Input.CrouchDash = set.CrouchDash;
			Input.LastAim = set.LastAim;
			Input.grabToggle = set.GrabToggle;
			Input.gamepad = set.Pad;

			return true;
		}

		public static void Pop() {
			if (current == null)
				return;

			// the set keeps the aim and grab toggle Celeste updated while it was pushed, so the
			// next Push of this slot resumes them
			current.LastAim = Input.LastAim;
			current.GrabToggle = Input.grabToggle;
			current = null;

			// restores exactly what Push captured, so Input is back to Celeste's own state
			Input.MoveX = saved.MoveX;
			Input.MoveY = saved.MoveY;
			Input.GliderMoveY = saved.GliderMoveY;
			Input.Aim = saved.Aim;
			Input.Feather = saved.Feather;
			Input.Jump = saved.Jump;
			Input.Dash = saved.Dash;
			Input.Talk = saved.Talk;
			Input.Grab = saved.Grab;
			Input.CrouchDash = saved.CrouchDash;
			Input.LastAim = saved.LastAim;
			Input.grabToggle = saved.GrabToggle;
			Input.gamepad = saved.Pad;
		}
	}
}
