/*
 * The host's part, once: starts the stand-in engine with its headless device, loads the mod from
 * the repo root through the stand-in loader, prints the mod menu, then plays five seconds of a
 * small room with two pads (player 1 runs right, player 2 runs left and jumps) and prints where
 * each player ended up. The mod's log lines appear as they are written.
 */
using System;
using System.IO;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

Engine.Start();
string root = FindRoot(AppContext.BaseDirectory) ?? FindRoot(Directory.GetCurrentDirectory())
    ?? throw new InvalidOperationException("everest.yaml not found above the program or the current directory");
EverestModule module = ModLoader.Load(root);
Console.WriteLine($"Loaded {module.Metadata.Name} {module.Metadata.Version} from {root}");

Console.WriteLine("Mod menu:");
foreach (ModMenu.Item item in ModMenu.Items(module)) {
    Console.WriteLine($"  {item.Label}: {item.Value}  ({string.Join(", ", item.Values)})");
    if (item.Subtext != null)
        Console.WriteLine($"      {item.Subtext}");
}

// A room 320 wide with a floor, a wall on each side, a refill on the floor and a spinner on a
// track near the ceiling, out of the players' reach.
Level level = new Level();
level.Rooms["a"] = l => {
    l.Bounds = new Rectangle(0, 0, 320, 180);
    l.DefaultSpawnPoint = new Vector2(160, 160);
    l.Add(new Solid(new Vector2(0, 160), 320, 20, true));
    l.Add(new Solid(new Vector2(0, 0), 8, 160, true));
    l.Add(new Solid(new Vector2(312, 0), 8, 160, true));
    l.Add(new Refill(new Vector2(240, 150), false, false));
    l.Add(new TrackSpinner(new Vector2(40, 24), new Vector2(280, 24)));
};
level.Session.Level = "a";
Engine.Scene = level;
level.LoadLevel(Player.IntroTypes.None, true);

MInput.GamePads[0].Attached = true;
MInput.GamePads[1].Attached = true;
Engine.Step(2);
Vector2[] start = new Vector2[2];
for (int slot = 0; slot < 2; slot++) {
    if (Coop.Players[slot] == null)
        throw new InvalidOperationException($"no player in slot {slot} after attaching the pads");
    start[slot] = Coop.Players[slot].Position;
}
Console.WriteLine($"Start: player 1 at {start[0]}, player 2 at {start[1]}");

// Five seconds: pad 0 holds right; pad 1 holds left and taps A for 10 frames in every 30.
float[] highest = { start[0].Y, start[1].Y };
MInput.GamePads[0].LeftStick = new Vector2(1f, 0f);
MInput.GamePads[1].LeftStick = new Vector2(-1f, 0f);
for (int frame = 0; frame < 300; frame++) {
    if (frame % 30 == 0)
        MInput.GamePads[1].Press(Buttons.A);
    else if (frame % 30 == 10)
        MInput.GamePads[1].Release(Buttons.A);
    Engine.Step();
    for (int slot = 0; slot < 2; slot++)
        highest[slot] = Math.Min(highest[slot], Coop.Players[slot].Y);
}

Console.WriteLine("After five seconds:");
for (int slot = 0; slot < Coop.Players.Length; slot++) {
    Player player = Coop.Players[slot];
    if (player == null)
        continue;
    PlayerInfo info = Coop.Info(player);
    // The colour the hair is drawn in: the mod sets it from info.Hair for slots with a palette.
    Color hair = player.Hair.Color;
    bool inRoom = player.Scene == level && level.Bounds.Contains(player.Position.ToPoint());
    string moved = slot < start.Length ? $", moved {player.Position.X - start[slot].X:+0;-0} in x, highest y {highest[slot]}" : "";
    Console.WriteLine($"  player {slot + 1}: slot {info?.Slot}, mode {info?.Mode}, at {player.Position}{moved}, "
        + $"hair {hair.R:x2}{hair.G:x2}{hair.B:x2}{(inRoom ? "" : ", OUT OF THE ROOM")}");
}

static string FindRoot(string from) {
    for (DirectoryInfo dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "everest.yaml")))
            return dir.FullName;
    return null;
}
