/*
 * Keeps hazards stopped while a dead player's body restarts the room, and delays the return of
 * dust graphics' eyes and blink. Stopped either adds a hazard to halted or starts it at once, and
 * Resume starts every halted hazard still in a scene and empties the list. Daze queues a dust
 * graphic with its eyes and blink coroutine, which Update puts back once DazeTime has passed and
 * some player is active. Reset clears both lists without starting anything.
 */
using System.Collections.Generic;
using Celeste;
using Monocle;

namespace Celeste.Mod.LocalCoop {
	public static class Hazards {
		// how long a dazed dust graphic stays without its eyes
		private const float DazeTime = 1f;

		private class Dazed {
			public DustGraphic Dust;
			public MTexture Eyes;
			public Coroutine Blink;
			public float Until;
		}

		private static readonly List<Entity> halted = new List<Entity>();
		private static readonly List<Dazed> dazed = new List<Dazed>();

		public static void Reset() {
			halted.Clear();
			dazed.Clear();
		}

		// set a stopped hazard moving again
		private static void Start(Entity hazard) {
			switch (hazard) {
				case TrackSpinner track:
					track.Moving = true;
					break;
				case RotateSpinner rotate:
					rotate.Moving = true;
					break;
				case Slider slider:
					slider.moving = true;
					break;
			}
		}

		public static void Stopped(Entity hazard, Player victim) {
			// the hazard stays halted while its dead victim's body restarts the
			// room; otherwise it moves on at once
			PlayerInfo info = Coop.Info(victim);
			// a victim with no info gets no body, so the hazard is halted whenever that victim is
			// dead
			PlayerDeadBody body = info != null ? Coop.Bodies[info.Slot] : null;
			if (hazard.Scene is Level level && victim.Dead
				&& (body == null || Coop.RestartsRoom(level, body)))
				halted.Add(hazard);
			else
				Start(hazard);
		}

		public static void Resume() {
			// hazards no longer in a scene are not started but still leave the list
			foreach (Entity hazard in halted)
				if (hazard.Scene != null)
					Start(hazard);
			halted.Clear();
		}

		// the dust gets its eyes and blink back once the daze is over
		public static void Daze(Level level, DustGraphic dust, MTexture eyes, Coroutine blink) {
			dazed.Add(new Dazed { Dust = dust, Eyes = eyes, Blink = blink, Until = level.TimeActive + DazeTime });
		}

		public static void Update(Level level) {
			// walks backwards so RemoveAt does not skip the next entry
			for (int i = dazed.Count - 1; i >= 0; i--) {
				Dazed daze = dazed[i];
				if (daze.Dust.Entity == null || daze.Dust.Entity.Scene != level) {
					// the hazard left the level while dazed
					dazed.RemoveAt(i);
				} else if (level.TimeActive >= daze.Until && Coop.AnyActive(level)) {
					daze.Dust.eyeTexture = daze.Eyes;
					daze.Dust.blink = daze.Blink;
					dazed.RemoveAt(i);
				}
			}
		}
	}
}
