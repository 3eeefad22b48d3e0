/*
 * The host's part for the tests: starts the stand-in engine, loads the mod from the repo root
 * through the stand-in loader, gives each test a fresh level with a plain room, and drives pads
 * and frames.
 */
using System;
using System.IO;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalCoop.Tests;

public static class Host {
    public static EverestModule Module { get; private set; }

    /// <summary>The repo root, where everest.yaml is.</summary>
    public static readonly string Root = FindRoot();

    static string FindRoot() {
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "everest.yaml")))
                return dir.FullName;
        throw new InvalidOperationException("everest.yaml not found above " + AppContext.BaseDirectory);
    }

    public static LocalCoopSettings Settings => (LocalCoopSettings)Module._Settings;

    public static void Load() {
        Engine.Start();
        Module ??= ModLoader.Load(Root);
    }

    public static void Unload() {
        ModLoader.Unload(Module);
        Module = null;
    }

    /// <summary>A floor across the room at y 160, from x 0 to 320.</summary>
    public static void Room(Level level) => Floor(level, 0, 320);

    /// <summary>A room 180 high with a floor across it at y 160, the spawn 60 in from its left.</summary>
    public static void Floor(Level level, int left, int width) {
        level.Bounds = new Rectangle(left, 0, width, 180);
        level.DefaultSpawnPoint = new Vector2(left + 60, 160);
        level.Add(new Solid(new Vector2(left, 160), width, 20, true));
    }

    /// <summary>
    /// The mod loaded with default settings, no pad attached and no slot claimed, and a new level
    /// in the given room (the plain floor when none), loaded as the game loads a level.
    /// </summary>
    public static Level Fresh(Action<Level> room = null, Player.IntroTypes intro = Player.IntroTypes.None) {
        Load();
        Module._Settings = new LocalCoopSettings();
        MInput.Clear();
        Engine.TimeRate = 1f;
        Celeste.Settings.Instance.GrabMode = GrabModes.Hold;
        SaveData.Instance.Assists.Invincible = false;
        // Lets every slot's missing pad run out its grace.
        for (int i = 0; i < 130; i++)
            CoopInput.Tick();
        Level level = new Level();
        level.Rooms["a"] = room ?? Room;
        level.Session.Level = "a";
        Engine.Scene = level;
        level.LoadLevel(intro, true);
        Engine.Step();
        Audio.Played.Clear();
        Logger.Lines.Clear();
        return level;
    }

    /// <summary>A fresh level whose player 1 is joined by a player on each of the given pads.</summary>
    public static Level WithPads(params int[] pads) {
        Level level = Fresh();
        foreach (int pad in pads)
            MInput.GamePads[pad].Attached = true;
        Step(2);
        return level;
    }

    public static void Step(int frames = 1) => Engine.Step(frames);

    public static void Seconds(float seconds) => Engine.Step((int)Math.Ceiling(seconds * 60f));

    /// <summary>Presses a button on a pad for one frame.</summary>
    public static void Tap(int pad, Buttons button) {
        MInput.GamePads[pad].Press(button);
        Step();
        MInput.GamePads[pad].Release(button);
    }

    public static Player P(int slot) => Coop.Players[slot];

    public static PlayerInfo Info(int slot) => Coop.Info(Coop.Players[slot]);
}
