/*
 * Stand-in for Monocle's textures, atlases, images, sprites and Draw: textures are real MonoGame
 * textures on the engine's device; drawing only records what was drawn, where and in which colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

/// <summary>A named texture on the engine's graphics device.</summary>
public class VirtualTexture {
    public string Name;
    public Texture2D Texture;

    public VirtualTexture(string name, int width, int height, Color color) {
        Name = name;
        Texture = new Texture2D(Engine.Start().GraphicsDevice, width, height);
        Color[] pixels = new Color[width * height];
        Array.Fill(pixels, color);
        Texture.SetData(pixels);
    }

    /// <summary>The texture, made sure to be there (always so here).</summary>
    public Texture2D Texture_Safe => Texture;
    public int Width => Texture.Width;
    public int Height => Texture.Height;
}

public static class VirtualContent {
    /// <summary>A new texture of the given size filled with one colour.</summary>
    public static VirtualTexture CreateTexture(string name, int width, int height, Color color) =>
        new VirtualTexture(name, width, height, color);
}

/// <summary>A region of a texture, as an atlas hands it out.</summary>
public class MTexture {
    public VirtualTexture Texture;
    public Rectangle ClipRect;
    public string AtlasPath;
    public Vector2 DrawOffset;
    public int Width;
    public int Height;

    public MTexture(VirtualTexture texture) {
        Texture = texture;
        AtlasPath = texture.Name;
        ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
        Width = ClipRect.Width;
        Height = ClipRect.Height;
    }

    /// <summary>A sub-texture; clip is relative to the parent's ClipRect.</summary>
    public MTexture(MTexture parent, string atlasPath, Rectangle clip, Vector2 drawOffset, int width, int height) {
        Texture = parent.Texture;
        AtlasPath = atlasPath;
        ClipRect = new Rectangle(parent.ClipRect.X + clip.X, parent.ClipRect.Y + clip.Y, clip.Width, clip.Height);
        DrawOffset = drawOffset;
        Width = width;
        Height = height;
    }

    public Vector2 Center => new Vector2(Width / 2f, Height / 2f);

    public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale) =>
        Monocle.Draw.Record("Texture", AtlasPath, position - origin * scale, new Vector2(Width, Height) * scale, color);

    public void DrawCentered(Vector2 position) => DrawCentered(position, Color.White, 1f);

    public void DrawCentered(Vector2 position, Color color) => DrawCentered(position, color, 1f);

    public void DrawCentered(Vector2 position, Color color, float scale) =>
        Draw(position, Center, color, Vector2.One * scale);

    public override string ToString() => AtlasPath;
}

/// <summary>Named textures. Missing paths give a blank placeholder named by the path.</summary>
public class Atlas {
    static VirtualTexture blank;
    readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, MTexture> missing = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The one 8x8 transparent texture behind every placeholder.</summary>
    public static VirtualTexture Blank => blank ??= VirtualContent.CreateTexture("blank", 8, 8, Color.Transparent);

    public MTexture this[string path] {
        get {
            if (textures.TryGetValue(path, out MTexture texture))
                return texture;
            if (!missing.TryGetValue(path, out texture))
                missing[path] = texture = new MTexture(new MTexture(Blank), path, new Rectangle(0, 0, 8, 8), Vector2.Zero, 8, 8);
            return texture;
        }
    }

    public void Add(string path, MTexture texture) => textures[path] = texture;

    /// <summary>The frames prefix00, prefix01, ... (any digit count) in number order.</summary>
    public List<MTexture> GetAtlasSubtextures(string prefix) {
        var frames = new List<(int, MTexture)>();
        foreach (var pair in textures) {
            if (!pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            string rest = pair.Key.Substring(prefix.Length);
            if (rest.Length > 0 && rest.All(char.IsDigit))
                frames.Add((int.Parse(rest, CultureInfo.InvariantCulture), pair.Value));
        }
        return frames.OrderBy(f => f.Item1).Select(f => f.Item2).ToList();
    }
}

/// <summary>A component drawn at its entity's position plus its own.</summary>
public class GraphicsComponent : Component {
    public Vector2 Position;
    public Vector2 Origin;
    public Vector2 Scale = Vector2.One;
    public Color Color = Color.White;

    public GraphicsComponent(bool active) : base(active, true) {
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;
}

public class Image : GraphicsComponent {
    public MTexture Texture;

    public Image(MTexture texture) : this(texture, false) {
    }

    public Image(MTexture texture, bool active) : base(active) {
        Texture = texture;
    }

    public override void Render() => Texture?.Draw(RenderPosition, Origin, Color, Scale);
}

/// <summary>Picks one of its choices at random.</summary>
public class Chooser<T> {
    static readonly Random random = new Random(0);
    public List<T> Choices = new List<T>();

    public Chooser(params T[] choices) {
        Choices.AddRange(choices);
    }

    public T Choose() => Choices.Count == 0 ? default : Choices[random.Next(Choices.Count)];
}

/// <summary>An image that steps through the frames of its current animation.</summary>
public class Sprite : Image {
    public class Animation {
        public float Delay;
        public MTexture[] Frames;
        public Chooser<string> Goto;
    }

    public Dictionary<string, Animation> Animations = new Dictionary<string, Animation>();
    public Animation currentAnimation;
    public bool Animating;
    public int CurrentAnimationFrame { get; private set; }
    public string CurrentAnimationID { get; private set; } = "";
    float animationTimer;

    public Sprite() : base(null, true) {
    }

    /// <summary>Adds an animation; goTo names the animation to go on with at its end (null: stop).</summary>
    public void Add(string id, float delay, string goTo, params MTexture[] frames) =>
        Animations[id] = new Animation { Delay = delay, Frames = frames, Goto = goTo == null ? null : new Chooser<string>(goTo) };

    public void Play(string id, bool restart = false) {
        if (CurrentAnimationID == id && !restart)
            return;
        if (!Animations.TryGetValue(id, out Animation animation))
            throw new ArgumentException($"No animation named '{id}'", nameof(id));
        CurrentAnimationID = id;
        currentAnimation = animation;
        CurrentAnimationFrame = 0;
        animationTimer = 0f;
        Animating = animation.Delay > 0f;
        SetFrame();
    }

    public override void Update() {
        if (!Animating || currentAnimation == null)
            return;
        animationTimer += Engine.DeltaTime;
        while (Animating && animationTimer >= currentAnimation.Delay) {
            animationTimer -= currentAnimation.Delay;
            if (CurrentAnimationFrame + 1 < currentAnimation.Frames.Length) {
                CurrentAnimationFrame++;
                SetFrame();
            } else if (currentAnimation.Goto != null) {
                Play(currentAnimation.Goto.Choose(), true);
            } else {
                Animating = false;
            }
        }
    }

    void SetFrame() {
        if (currentAnimation.Frames.Length > 0)
            Texture = currentAnimation.Frames[CurrentAnimationFrame];
    }
}

public static class Calc {
    /// <summary>"rrggbb" (optionally "#" first and "aa" after) to a colour.</summary>
    public static Color HexToColor(string hex) {
        hex = hex.TrimStart('#');
        int Byte(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(Byte(0), Byte(2), Byte(4), hex.Length >= 8 ? Byte(6) : 255);
    }
}

/// <summary>One recorded draw: Kind (Rect, Circle, Point, Texture, Text), What (atlas path or
/// text), Position (top-left, centre for Circle), Size (w/h, radius for Circle, scale for Text).</summary>
public record DrawCall(string Kind, string What, Vector2 Position, Vector2 Size, Color Color);

/// <summary>Records what is drawn each frame; Begin (called by Engine.Step before rendering) clears it.</summary>
public static class Draw {
    public static readonly List<DrawCall> Calls = new List<DrawCall>();

    public static void Begin() => Calls.Clear();

    public static void Rect(float x, float y, float width, float height, Color color) =>
        Record("Rect", null, new Vector2(x, y), new Vector2(width, height), color);

    public static void Circle(Vector2 position, float radius, Color color, int resolution) =>
        Record("Circle", null, position, new Vector2(radius), color);

    public static void Point(Vector2 position, Color color) =>
        Record("Point", null, position, Vector2.One, color);

    internal static void Record(string kind, string what, Vector2 position, Vector2 size, Color color) =>
        Calls.Add(new DrawCall(kind, what, position, size, color));
}
