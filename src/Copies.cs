/*
 * Gives each extra player slot its own copy of every refill, booster and feather in the level.
 * Sync makes each untracked pickup slot 0 of a Group, tags members with their slot in a weak
 * table, and adds or removes copies in slots 1 to 3 to follow which Coop.Players exist. Allows
 * then lets a player touch only the member of their own slot. Update lights one resting member per
 * group, DrawDot marks members with their owner's colour while a group is partly used, and
 * RemoveAll undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop {
	public static class Copies {
		/// <summary>
		/// set by Reset and cleared by Sync and RemoveAll
		/// </summary>
		public static bool Dirty;

		private const int MaxSlots = Coop.Slots;

		private class Group {
			public readonly Entity[] Members = new Entity[MaxSlots];
		}

		private class Tag {
			public int Slot;
			public Group Group;
		}

		/// <summary>
		/// a weak table, so a tag does not keep its removed entity alive
		/// </summary>
		private static readonly ConditionalWeakTable<Entity, Tag> tags = new ConditionalWeakTable<Entity, Tag>();
		private static readonly List<Group> groups = new List<Group>();

		private static bool Copyable(Entity entity) {
			Type type = entity.GetType();
			// exact type match, so subclasses of these pickups are never copied
			return type == typeof(Refill) || type == typeof(Booster) || type == typeof(FlyFeather);
		}

		// which slot a pickup belongs to, -1 for untracked ones
		public static int OwnerOf(Entity entity)
			=> tags.TryGetValue(entity, out Tag tag) ? tag.Slot : -1;

		public static bool Allows(Entity entity, Player player) {
			// untracked entities, co-op being off, and players without info all allow the touch
			if (!Coop.On || !tags.TryGetValue(entity, out Tag tag))
				return true;
			PlayerInfo info = Coop.Info(player);
			return info == null || info.Slot == tag.Slot;
		}

		// untag the groups and take their copies away; the next Sync rebuilds them
		public static void Reset() {
			RemoveAll();
			Dirty = true;
		}

		// untag every member, take the copies away and relight the originals
		public static void RemoveAll() {
			foreach (Group group in groups) {
				for (int slot = 0; slot < MaxSlots; slot++) {
					Entity member = group.Members[slot];
					if (member == null)
						continue;
					tags.Remove(member);
					// slot 0 is the level's own pickup; it stays and gets back the light Update
					// may have hidden
					if (slot > 0)
						Take(member);
					else
						ShowLight(member, true);
				}
			}
			groups.Clear();
			Dirty = false;
		}

		// a booster copy takes its outline with it
		private static void Take(Entity copy) {
			if (copy is Booster booster && booster.outline != null)
				booster.outline.RemoveSelf();
			copy.RemoveSelf();
		}

		// drop groups with no member left in the level, group new pickups, and
		// add or take copies to match the players present
		public static void Sync(Level level) {
			Dirty = false;
			// Dirty is cleared even when Sync returns early here
			if (!Coop.On || !Coop.Running)
				return;

			// a group lives on while any member, original or copy, is still in this level
			groups.RemoveAll(group => {
				foreach (Entity member in group.Members)
					if (member != null && member.Scene == level)
						return false;
				return true;
			});

			// pickups not grouped yet
			foreach (Entity entity in level.Entities) {
				// already tagged entities, including copies added earlier, are skipped so a copy
				// never starts a group of its own
				if (!Copyable(entity) || tags.TryGetValue(entity, out _))
					continue;
				Group group = new Group();
				group.Members[0] = entity;
				tags.Add(entity, new Tag { Slot = 0, Group = group });
				groups.Add(group);
			}

			foreach (Group group in groups) {
				Entity original = group.Members[0];
				for (int slot = 1; slot < MaxSlots; slot++) {
					bool wanted = Coop.Players[slot] != null;
					Entity copy = group.Members[slot];

					// copies are made only while the original is in this level, e.g. with only
					// Players[2] set each group gains a member at slot 2 alone
					if (wanted && copy == null && original != null && original.Scene == level) {
						Entity added = Make(original);
						if (added == null)
							continue;
						group.Members[slot] = added;
						tags.Add(added, new Tag { Slot = slot, Group = group });
						level.Add(added);
					} else if (!wanted && copy != null) {
						tags.Remove(copy);
						Take(copy);
						group.Members[slot] = null;
					}
				}
			}
		}

		// a fresh pickup like the original
		private static Entity Make(Entity original) {
			switch (original) {
				case Refill refill:
					// the sine counter is carried over so the copy bobs in step with the original
					return new Refill(refill.Position, refill.twoDashes, refill.oneUse) { sine = { Counter = refill.sine.Counter } };
				case Booster booster:
					return new Booster(booster.Position, booster.red) { Ch9HubBooster = booster.Ch9HubBooster };
				case FlyFeather feather:
					return new FlyFeather(feather.Position, feather.shielded, feather.singleUse) { sine = { Counter = feather.sine.Counter } };
			}
			return null;
		}

		// the light and bloom of a pickup
		private static void ShowLight(Entity member, bool show) {
			switch (member) {
				case Refill refill:
					refill.light.Visible = refill.bloom.Visible = show;
					return;
				case FlyFeather feather:
					feather.light.Visible = feather.bloom.Visible = show;
					return;
				case Booster booster:
					booster.light.Visible = booster.bloom.Visible = show;
					return;
			}
		}

		// a booster rests while idle and charged, other pickups while collidable
		private static bool Resting(Entity member) {
			if (member is Booster booster)
				return !booster.BoostingPlayer && booster.respawnTimer <= 0 && booster.sprite.CurrentAnimationID == "loop";
			return member.Collidable;
		}

		public static void Update(Level level) {
			foreach (Group group in groups) {
				bool lit = false;
				for (int slot = 0; slot < MaxSlots; slot++) {
					Entity member = group.Members[slot];
					if (member == null || member.Scene != level)
						continue;

					bool resting = Resting(member);
					// a booster in use keeps its own light; otherwise only the
					// first resting member of the group is lit
					bool midAir = member is Booster && !resting;
					ShowLight(member, midAir || (resting && !lit));
					lit |= resting;
				}
			}
		}

		// a dot in the owner's colour under a member while not every member of
		// its group is available, placed in a row by slot
		public static void DrawDot(Entity entity) {
			// only collidable members carry a dot
			if (!entity.Collidable || !tags.TryGetValue(entity, out Tag tag))
				return;
			Group group = tag.Group;
			int live = 0;
			int lit = 0;
			int ahead = 0;
			for (int slot = 0; slot < MaxSlots; slot++) {
				Entity member = group.Members[slot];
				if (member != null) {
					if (slot < tag.Slot)
						ahead++;
					live++;
					if (member.Scene != null && member.Collidable)
						lit++;
				}
			}
			// no dot while every member present is in a scene and collidable
			if (lit == live)
				return;

			// dots are 5 px apart, centred under the entity and 11 px down; ahead counts only
			// present members, e.g. with 3 present the third gets floor((2 - 1) * 5) - 1 = 4
			Vector2 at = entity.Position + new Vector2((float) Math.Floor((ahead - (live - 1) / 2f) * 5f) - 1, 11);
			Draw.Rect(at.X - 1, at.Y - 1, 4, 4, Color.Black);
			Draw.Rect(at.X, at.Y, 2, 2, Coop.ColourOfSlot(tag.Slot));
		}
	}
}
