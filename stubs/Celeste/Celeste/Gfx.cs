/*
 * Stand-in for the game's GFX atlases, PlayerSprite, ActiveFont and Dialog: the sprite takes its
 * frames from GFX.Game, text drawing is recorded like Draw, Dialog reads Dialog/English.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public static class GFX {
    public static Atlas Game = new Atlas();
    public static Atlas Gui = new Atlas();
}

public enum PlayerSpriteMode {
    Madeline,
    MadelineNoBackpack,
    Badeline,
}

/// <summary>A sprite whose animations take their frames from GFX.Game under a folder per mode.</summary>
public class PlayerSprite : Sprite {
    /// <summary>Animation name, seconds per frame, whether it loops.</summary>
    static readonly (string Id, float Delay, bool Loop)[] animations = {
        ("idle", 0.15f, true), ("walk", 0.08f, true), ("runFast", 0.06f, true), ("jumpFast", 0.1f, false),
        ("jumpSlow", 0.1f, false), ("fallFast", 0.1f, true), ("fallSlow", 0.1f, true), ("dash", 0.08f, false),
        ("duck", 0.1f, false), ("climbUp", 0.08f, true), ("dangling", 0.1f, true), ("lookUp", 0.1f, false),
    };

    public readonly PlayerSpriteMode Mode;

    public PlayerSprite(PlayerSpriteMode mode) {
        Mode = mode;
        string folder = FolderFor(mode);
        foreach (var (id, delay, loop) in animations) {
            List<MTexture> frames = GFX.Game.GetAtlasSubtextures(folder + id);
            if (frames.Count == 0)
                frames.Add(GFX.Game[folder + id + "00"]);
            Add(id, delay, loop ? id : null, frames.ToArray());
        }
    }

    /// <summary>The GFX.Game folder a mode's frames live under.</summary>
    public static string FolderFor(PlayerSpriteMode mode) => mode switch {
        PlayerSpriteMode.MadelineNoBackpack => "characters/player_no_backpack/",
        PlayerSpriteMode.Badeline => "characters/badeline/",
        _ => "characters/player/",
    };
}

public static class ActiveFont {
    /// <summary>Records the text as a Draw call of kind Text (Size holds the scale).</summary>
    public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
        Draw.Record("Text", text, position, scale, color);
}

/// <summary>The dialog table: "key= text" lines, keys case-insensitive, "#" lines are comments.</summary>
public static class Dialog {
    static readonly Dictionary<string, string> lines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static void Load(string path) {
        foreach (string line in File.ReadAllLines(path)) {
            int equals = line.IndexOf('=');
            if (line.TrimStart().StartsWith("#") || equals <= 0)
                continue;
            lines[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
    }

    public static bool Has(string key) => lines.ContainsKey(key);

    /// <summary>The text for the key, or "{key}" when there is none.</summary>
    public static string Clean(string key) => lines.TryGetValue(key, out string text) ? text : "{" + key + "}";
}
