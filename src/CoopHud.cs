/*
 * Draws the co-op prompts on the HUD layer. While the restart is being held it shows a progress
 * bar; above each bubbled player that can pop it shows a bobbing jump prompt; and for each
 * active player whose centre is off screen it draws a coloured dot clamped to the screen
 * edge. Ensure adds one instance per level. Render maps world points into 1920x1080 HUD space
 * through ToScreen.
 */
using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop {
	public class CoopHud : Entity {
		public static CoopHud Instance { get; private set; }

		private const float Scale = 6f;

		public CoopHud() {
			// HUD draws it in the GUI pass and Global keeps it across room transitions within the
			// level.
			Tag = Tags.HUD | Tags.Global;
			Depth = -100;
		}

		public static void Ensure(Level level) {
			// Instance is static, so after a level reload it still points at the old scene and a
			// fresh one is added.
			if (Instance == null || Instance.Scene != level) {
				Instance = new CoopHud();
				level.Add(Instance);
			}
		}

		private static Vector2 ToScreen(Level level, Vector2 world) {
			// camera-relative world pixels times 6, e.g. a point 10 px right of the camera edge
			// lands at HUD x 60
			Vector2 screen = (world - level.Camera.Position) * Scale;
			if (SaveData.Instance != null && SaveData.Instance.Assists.MirrorMode)
				screen.X = 1920f - screen.X;
			return screen;
		}

		public override void Render() {
			// ToScreen assumes no zoom, so nothing is drawn while the level is zoomed.
			if (!(Scene is Level level) || !Coop.On || level.Paused || Coop.Staged(level) || level.Completed || level.Transitioning || level.Zoom != 1f)
				return;

			if (Coop.RestartHold > 0.2f) {
				Vector2 anchor = new Vector2(960f, 150f);
				ActiveFont.DrawOutline(Dialog.Clean("localcoop_restart_hold"), anchor, new Vector2(0.5f, 1f), Vector2.One * 0.8f, Color.White, 2f, Color.Black);
				Draw.Rect(anchor.X - 204f, anchor.Y + 8f, 408f, 20f, Color.Black);
				// fill width is 400 times RestartHold, e.g. 0.5 gives 200 px inside the 408 px
				// black frame's 4 px border
				Draw.Rect(anchor.X - 200f, anchor.Y + 12f, 400f * Coop.RestartHold, 12f, Color.White);
			}

			for (int slot = 0; slot < Coop.MaxPlayers; slot++) {
				Player player = Coop.Players[slot];
				PlayerInfo info = Coop.Info(player);
				if (info == null || !Coop.Alive(player, level))
					continue;

				if (info.Mode == CoopMode.Bubble) {
					if (Coop.CanPop(level, player, info)) {
						MTexture prompt = Input.GuiButton(Input.Jump);
						// bobs the prompt up to 6 px either way around a point 128 HUD px above
						// the player's centre
						float off = (float) Math.Sin(level.TimeActive * 4f) * 6f;
						prompt?.DrawCentered(ToScreen(level, player.Center) + new Vector2(0, -128f + off), Color.White, 0.9f);
					}
					continue;
				}

				if (info.Mode != CoopMode.Active || !player.InControl)
					continue;
				Vector2 screen = ToScreen(level, player.Center);
				// the test uses the unclamped point, so a dot appears only while the player is
				// really off screen
				bool offscreen = screen.X < 0f || screen.X > 1920f || screen.Y < 0f || screen.Y > 1080f;
				if (!offscreen)
					continue;
				// keeps the dot 54 px inside each edge, e.g. a player at x -300 draws at x 54
				screen.X = MathHelper.Clamp(screen.X, 54f, 1866f);
				screen.Y = MathHelper.Clamp(screen.Y, 54f, 1026f);
				Color colour = Coop.ColourOf(player, info);
				MTexture dot = GFX.Gui["dot"];
				// the larger black dot behind the coloured one forms its outline
				dot.DrawCentered(screen, Color.Black * 0.8f, 2.6f);
				dot.DrawCentered(screen, colour, 2f);
			}
		}
	}
}
