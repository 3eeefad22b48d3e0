/*
 * Recolours a player sprite's frames for slots 1 to 3, and offers two debugging helpers. Apply
 * looks up the slot's palette and calls EnsureFrames to recolour any frames that are not yet
 * mapped, then swaps each animation's frames for their mapped copies. EnsureFrames shelf-packs the
 * new frames with Pack and copies their pixels through Recolour onto one new sheet per call. It
 * records original-to-copy pairs in the slot's map, which every later sprite of that slot reuses.
 * Histogram counts a sprite's opaque colours and gives their HSV values. SaveSheet calls Apply on
 * a fresh sprite, then writes an enlarged crop of the slot's first sheet as a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.LocalCoop;

/// <summary>
/// Recolours the player sprite's frames for the slots after the first.
/// </summary>
public static class Palettes
{
    /// <summary>
    /// Indexed by slot. The null at index 0 keeps the first player in the original colours, and the
    /// array length limits which slots For accepts.
    /// </summary>
    private static readonly Palette[] bySlot =
    {
        null,
        new Palette
        {
            Name = "Mint",
            Hair = Calc.HexToColor("4fe0a0"),
            HairUsed = Calc.HexToColor("2f8f9d"),
            HairTwo = Calc.HexToColor("d8ffe9"),
            Shifts = new[] { new HueShift(185f, 265f, 338f, 0.85f, 1.12f) },
        },
        new Palette
        {
            Name = "Honey",
            Hair = Calc.HexToColor("ffc93c"),
            HairUsed = Calc.HexToColor("b0703a"),
            HairTwo = Calc.HexToColor("fff3b0"),
            Shifts = new[] { new HueShift(185f, 265f, 188f, 0.95f, 1.03f) },
        },
        new Palette
        {
            Name = "Lilac",
            Hair = Calc.HexToColor("b98cff"),
            HairUsed = Calc.HexToColor("6657c7"),
            HairTwo = Calc.HexToColor("f3d9ff"),
            Shifts = new[] { new HueShift(185f, 265f, 255f, 0.2f, 1.3f) },
        },
    };

    /// <summary>
    /// For each slot, maps every original frame to its recoloured copy, or to itself for empty
    /// frames. Because it is static, each frame is recoloured once and the copy is shared by every
    /// sprite of that slot.
    /// </summary>
    private static readonly Dictionary<MTexture, MTexture>[] maps = new Dictionary<MTexture, MTexture>[Coop.Slots];
    /// <summary>
    /// Holds every sheet made for a slot, in creation order. Its count also numbers the next
    /// sheet's name.
    /// </summary>
    private static readonly List<VirtualTexture>[] pages = new List<VirtualTexture>[Coop.Slots];

    /// <summary>The palette assigned to a slot, null for the original.</summary>
    public static Palette For(int slot)
    {
        // Slot 0, negative slots and slots past the table all give null. Callers treat null as
        // leaving the art unchanged.
        return slot > 0 && slot < bySlot.Length ? bySlot[slot] : null;
    }

    /// <summary>
    /// Redraws what the sprite shows in the slot's colours.
    /// </summary>
    public static void Apply(PlayerSprite sprite, int slot)
    {
        var palette = For(slot);
        if (palette == null || sprite == null)
        {
            return;
        }

        try
        {
            var map = maps[slot] ?? (maps[slot] = new Dictionary<MTexture, MTexture>());

            // Must run before the loop, so that every frame the loop looks up already has an
            // entry.
            EnsureFrames(sprite, slot, palette, map);
            // The keys are copied first because the loop writes back into the same dictionary.
            foreach (var name in sprite.Animations.Keys.ToList())
            {
                var animation = sprite.Animations[name];
                var frames = new MTexture[animation.Frames.Length];
                for (int i = 0; i < frames.Length; i++)
                {
                    var frame = animation.Frames[i];
                    // A frame with no entry stays as it is. This includes copies recoloured by an
                    // earlier Apply, so applying twice to one sprite changes nothing more.
                    frames[i] = frame != null && map.TryGetValue(frame, out var tinted) ? tinted : frame;
                }

                // The original Animation object is not edited; only this sprite's dictionary entry
                // is pointed at the replacement.
                var replaced = new Sprite.Animation { Delay = animation.Delay, Goto = animation.Goto, Frames = frames };

                sprite.Animations[name] = replaced;
                // The animation that is already playing is swapped too. Otherwise currentAnimation
                // would still hold the old object and its original frames.
                if (sprite.currentAnimation == animation)
                {
                    sprite.currentAnimation = replaced;
                }
            }

            // Texture holds the frame shown right now, and replacing the animations does not
            // update it.
            if (sprite.Texture != null && map.TryGetValue(sprite.Texture, out var plain))
            {
                sprite.Texture = plain;
            }
        }
        catch (Exception e)
        {
            // Any failure is reported and swallowed, so the sprite may be left with only some of
            // its animations replaced.
            Coop.Report("palette", e);
        }
    }

    /// <summary>
    /// Makes, for every frame of this sprite that the slot has not changed before, the recoloured
    /// copy of it, and packs those into a sheet and hands each frame its spot on it.
    /// </summary>
    private static void EnsureFrames(PlayerSprite sprite, int slot, Palette palette, Dictionary<MTexture, MTexture> map)
    {
        // The copies made for this slot are the map's values. Skipping them keeps an already
        // recoloured sprite from being recoloured again.
        var recoloured = new HashSet<MTexture>(map.Values);
        var seen = new HashSet<MTexture>();
        var wanted = new List<MTexture>();
        foreach (var animation in sprite.Animations.Values)
        {
            foreach (var frame in animation.Frames)
            {
                if (frame == null || frame.Texture == null || map.ContainsKey(frame) || recoloured.Contains(frame))
                {
                    continue;
                }

                if (!seen.Add(frame))
                {
                    continue;
                }

                // Frames with no area get no space on the sheet and map to themselves.
                if (frame.ClipRect.Width <= 0 || frame.ClipRect.Height <= 0)
                {
                    map[frame] = frame;
                    continue;
                }

                wanted.Add(frame);
            }
        }

        // When nothing is new, no sheet is created, so repeated Apply calls for known frames cost
        // only lookups.
        if (wanted.Count == 0)
        {
            return;
        }

        // Sorting tallest first lets each shelf's height be set by its first frame, which keeps
        // the shelves tight.
        wanted.Sort((a, b) => b.ClipRect.Height.CompareTo(a.ClipRect.Height));

        int width = 1024;
        var offsets = Pack(wanted, width, out int height);
        // The width doubles from 1024, up to 4096, while the packed height exceeds 4096. For
        // example, a layout 5000 tall at width 1024 is repacked at 2048.
        while (height > 4096 && width < 4096)
        {
            width *= 2;
            offsets = Pack(wanted, width, out height);
        }

        var pixels = new Color[width * height];
        // Each source atlas page is read back once per call, however many frames it holds.
        var read = new Dictionary<VirtualTexture, Color[]>();
        for (int i = 0; i < wanted.Count; i++)
        {
            var frame = wanted[i];
            if (!read.TryGetValue(frame.Texture, out var data))
            {
                data = ReadWhole(frame.Texture);
                read[frame.Texture] = data;
            }

            int atlasWidth = frame.Texture.Width;
            var clip = frame.ClipRect;
            for (int y = 0; y < clip.Height; y++)
            {
                // Both indices are row-major. The source index is the row times the page width
                // plus the clip's left edge, and the destination uses the sheet width and the
                // packed offset.
                int from = (clip.Y + y) * atlasWidth + clip.X;
                int to = (offsets[i].Y + y) * width + offsets[i].X;
                for (int x = 0; x < clip.Width; x++)
                {
                    pixels[to + x] = Recolour(data[from + x], palette);
                }
            }
        }

        // The list is created on the slot's first sheet.
        var list = pages[slot] ?? (pages[slot] = new List<VirtualTexture>());

        // The name carries the slot and the sheet's position, so the third sheet for slot 2 is
        // localcoop/palette-2-2.
        var sheet = VirtualContent.CreateTexture($"localcoop/palette-{slot}-{list.Count}", width, height, Color.Transparent);
        (sheet.Texture_Safe ?? sheet.Texture).SetData(pixels);
        list.Add(sheet);

        // One MTexture wraps the whole sheet, and each copy is a sub-texture of it.
        var shared = new MTexture(sheet);
        for (int i = 0; i < wanted.Count; i++)
        {
            var frame = wanted[i];
            var clip = new Rectangle(offsets[i].X, offsets[i].Y, frame.ClipRect.Width, frame.ClipRect.Height);
            // Each copy keeps the original's atlas path, draw offset and full size, and only the
            // clip moves. This way it is drawn at the same place as the original.
            map[frame] = new MTexture(shared, frame.AtlasPath, clip, frame.DrawOffset, frame.Width, frame.Height);
        }

        Logger.Log(LogLevel.Info, "LocalCoop", $"Palette {palette.Name}: recoloured {wanted.Count} frames onto a {width}x{height} sheet.");
    }

    /// <summary>
    /// A shelf arrangement, tallest frames first.
    /// </summary>
    private static Point[] Pack(List<MTexture> frames, int width, out int height)
    {
        var offsets = new Point[frames.Count];
        // Every frame has a padding gap before it on both axes, so neighbours on the sheet never
        // touch.
        int x = padding, y = padding, shelf = 0;
        for (int i = 0; i < frames.Count; i++)
        {
            var clip = frames[i].ClipRect;
            // The frame starts a new shelf when it would overrun the right edge. With width 1024
            // and frames 32 wide, frame k sits at x = 1 + 33k, so frames 0 to 30 fit on a shelf
            // and frame 31 wraps.
            if (x + clip.Width + padding > width)
            {
                x = padding;
                y += shelf + padding;
                shelf = 0;
            }

            offsets[i] = new Point(x, y);
            x += clip.Width + padding;
            shelf = Math.Max(shelf, clip.Height);
        }

        // The final height is the last shelf's top, plus that shelf's height, plus the bottom
        // padding.
        height = y + shelf + padding;
        return offsets;
    }

    /// <summary>
    /// Reads the whole page rather than one clip, so callers cache the result for each page.
    /// </summary>
    private static Color[] ReadWhole(VirtualTexture texture)
    {
        var target = texture.Texture_Safe ?? texture.Texture;
        var pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        return pixels;
    }

    private static Color Recolour(Color pixel, Palette palette)
    {
        // Fully transparent pixels pass through unchanged, which also avoids dividing by a zero
        // alpha below.
        if (pixel.A == 0)
        {
            return pixel;
        }

        // Only fully opaque pixels of exactly these two RGB values are swapped outright, before
        // any hue test.
        if (pixel.A == 255)
        {
            if (pixel.R == 172 && pixel.G == 50 && pixel.B == 50)
            {
                return palette.Hair;
            }

            if (pixel.R == 90 && pixel.G == 26 && pixel.B == 26)
            {
                // Scales the hair colour by 13/25 with integer division; for example, a channel of
                // 200 becomes 104.
                return new Color(palette.Hair.R * 13 / 25, palette.Hair.G * 13 / 25, palette.Hair.B * 13 / 25, 255);
            }
        }

        // The alpha is taken out of the colour before the hue is measured.
        float a = pixel.A / 255f;
        // For example, a pixel with alpha 128 and red 64 gives a of about 0.502, so red is
        // measured as about 0.5.
        ToHsv(pixel.R / 255f / a, pixel.G / 255f / a, pixel.B / 255f / a, out float h, out float s, out float v);

        // White and black have no hue to preserve, so they are kept.
        if (s < 0.12f || v < 0.08f)
        {
            return pixel;
        }

        // Shifts are tried in order, and the first whose From to To range holds the hue wins. Both
        // ends of the range are inclusive, and hues outside every range keep their pixel.
        foreach (var shift in palette.Shifts)
        {
            if (h < shift.From || h > shift.To)
            {
                continue;
            }

            // The hue is replaced outright, while saturation and value are scaled and clamped to
            // 1. For example, a value of 0.9 times 1.2 would be 1.08, so it is clamped to 1.
            FromHsv(shift.Hue, MathHelper.Clamp(s * shift.Saturation, 0f, 1f),
                    MathHelper.Clamp(v * shift.Brightness, 0f, 1f),
                    out float r, out float g, out float b);
            // The channels are multiplied back by the alpha, so the result is stored the same way
            // as the input.
            return new Color(r * a, g * a, b * a, a);
        }

        return pixel;
    }

    /// <summary>
    /// A histogram of the colours a sprite's frames are drawn in.
    /// </summary>
    public static string Histogram(PlayerSpriteMode mode, int top)
    {
        // A fresh sprite of the mode is built, so its unmodified frames are the ones counted.
        var sprite = new PlayerSprite(mode);
        var counts = new Dictionary<uint, int>();
        var bytes = new Dictionary<VirtualTexture, Color[]>();
        var seen = new HashSet<MTexture>();
        foreach (var animation in sprite.Animations.Values)
        {
            foreach (var frame in animation.Frames)
            {
                if (frame == null || frame.Texture == null || !seen.Add(frame))
                {
                    continue;
                }

                if (!bytes.TryGetValue(frame.Texture, out var data))
                {
                    data = ReadWhole(frame.Texture);
                    bytes[frame.Texture] = data;
                }

                var clip = frame.ClipRect;
                for (int y = 0; y < clip.Height; y++)
                {
                    for (int x = 0; x < clip.Width; x++)
                    {
                        var pixel = data[(clip.Y + y) * frame.Texture.Width + clip.X + x];
                        // Only fully opaque pixels are counted, so partly transparent edges do not
                        // add stray colours.
                        if (pixel.A != 255)
                        {
                            continue;
                        }

                        // Packs RGB into 24 bits; for example, (1, 2, 3) becomes 0x010203 and is
                        // printed as #010203.
                        uint key = (uint)pixel.R << 16 | (uint)pixel.G << 8 | pixel.B;
                        counts[key] = counts.TryGetValue(key, out int count) ? count + 1 : 1;
                    }
                }
            }
        }

        var sb = new System.Text.StringBuilder();
        // Reports the distinct frames, the distinct opaque colours and the atlas pages read.
        sb.AppendLine($"{seen.Count} frames, {counts.Count} colours, {bytes.Count} atlas pages");
        foreach (var entry in counts.OrderByDescending(p => p.Value).Take(top))
        {
            float r = ((entry.Key >> 16) & 0xff) / 255f, g = ((entry.Key >> 8) & 0xff) / 255f, b = (entry.Key & 0xff) / 255f;
            ToHsv(r, g, b, out float h, out float s, out float v);
            sb.AppendLine($"#{entry.Key:x6} n={entry.Value} hue={h:0} sat={s:0.00} val={v:0.00}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the top left of a slot's first recoloured sheet, enlarged, as a PNG for judging by eye.
    /// </summary>
    public static string SaveSheet(int slot, string path, int cropWidth, int cropHeight, int scale)
    {
        if (For(slot) == null)
        {
            return "ERROR: no palette for that slot";
        }

        // Applying to a throwaway sprite makes sure the slot has a sheet. If an earlier Apply
        // already mapped every frame, no new sheet is made and the first existing one is used.
        Apply(new PlayerSprite(PlayerSpriteMode.Madeline), slot);
        if (pages[slot] == null || pages[slot].Count == 0)
        {
            return "ERROR: no sheet was made";
        }

        var first = pages[slot][0];
        var source = first.Texture_Safe ?? first.Texture;
        var pixels = new Color[source.Width * source.Height];
        source.GetData(pixels);

        // The crop is clamped to the sheet, so an oversized request simply takes the whole sheet.
        cropWidth = Math.Min(cropWidth, source.Width);
        cropHeight = Math.Min(cropHeight, source.Height);
        var output = new Color[(cropWidth * scale) * (cropHeight * scale)];
        var divider = new Color(40, 44, 60);

        for (int y = 0; y < cropHeight * scale; y++)
        {
            for (int x = 0; x < cropWidth * scale; x++)
            {
                // This is a nearest-neighbour enlargement. With scale 4, output pixel (9, 5) reads
                // source pixel (2, 1).
                var pixel = pixels[(y / scale) * source.Width + x / scale];
                // Transparent pixels are painted in the divider colour so the gaps between frames
                // stand out. Every other pixel is forced opaque with its stored channels.
                output[y * cropWidth * scale + x] = pixel.A == 0 ? divider : new Color((int)pixel.R, pixel.G, pixel.B, 255);
            }
        }

        using var image = new Texture2D(Engine.Graphics.GraphicsDevice, cropWidth * scale, cropHeight * scale);
        image.SetData(output);
        string directory = Path.GetDirectoryName(path);
        // GetDirectoryName gives an empty result for a bare file name, in which case no directory
        // is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        using var stream = File.Create(path);
        image.SaveAsPng(stream, image.Width, image.Height);

        return $"saved {image.Width}x{image.Height} from a {source.Width}x{source.Height} sheet";
    }

    /// <summary>
    /// One pixel of gap is kept around each frame on the sheet.
    /// </summary>
    private const int padding = 1;

    /// <summary>
    /// Takes channels in 0 to 1 and gives hue in degrees from 0 up to 360, with saturation and
    /// value in 0 to 1. For example, (1, 0.5, 0) gives hue 30, saturation 1 and value 1.
    /// </summary>
    private static void ToHsv(float r, float g, float b, out float h, out float s, out float v)
    {
        float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        v = max;
        s = max <= 0f ? 0f : delta / max;
        if (delta <= 0f)
        {
            h = 0f;
        }
        else if (max == r)
        {
            // This can be negative when blue exceeds green. For example, (1, 0, 0.5) gives -30,
            // which the wrap below turns into 330.
            h = 60f * (((g - b) / delta) % 6f);
        }
        else if (max == g)
        {
            h = 60f * ((b - r) / delta + 2f);
        }
        else
        {
            h = 60f * ((r - g) / delta + 4f);
        }

        if (h < 0f)
        {
            h += 360f;
        }
    }

    private static void FromHsv(float h, float s, float v, out float r, out float g, out float b)
    {
        // Picks the sector from whole sixties of hue and adds m to lift all three channels. For
        // example, hue 338 is sector 5, which gives red c, green 0 and blue x with x about 0.37c.
        float c = v * s, x = c * (1f - Math.Abs((h / 60f) % 2f - 1f)), m = v - c;
        (float r1, float g1, float b1) = ((int)(h / 60f) % 6) switch
        {
            0 => (c, x, 0f),
            1 => (x, c, 0f),
            2 => (0f, c, x),
            3 => (0f, x, c),
            4 => (x, 0f, c),
            _ => (c, 0f, x),
        };

        r = r1 + m;
        g = g1 + m;
        b = b1 + m;
    }
}
