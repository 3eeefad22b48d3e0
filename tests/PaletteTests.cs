/*
 * J6: slots 1 to 3 wear their palettes (hair, trail, recoloured frames kept through a sprite reset); slot 0 keeps the game's.
 * J7: Palettes.Histogram counts a fresh sprite's opaque colours; Palettes.SaveSheet writes a PNG of a slot's sheet.
 */
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.LocalCoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

namespace LocalCoop.Tests;

public class PaletteTests {
    static readonly Color Red = new Color(172, 50, 50), Blue = new Color(60, 90, 200);

    /// <summary>Adds a frame of the given pixels (rows of w) to GFX.Game under path.</summary>
    static MTexture Paint(string path, int w, params Color[] pixels) {
        VirtualTexture page = VirtualContent.CreateTexture(path, w, pixels.Length / w, Color.Transparent);
        page.Texture.SetData(pixels);
        MTexture frame = new MTexture(page);
        GFX.Game.Add(path, frame);
        return frame;
    }

    static MTexture Frame(PlayerSprite sprite, string anim, string path) =>
        sprite.Animations[anim].Frames.Single(f => f.AtlasPath == path);

    static Color[] Pixels(MTexture frame) {
        Color[] pixels = new Color[frame.ClipRect.Width * frame.ClipRect.Height];
        frame.Texture.Texture.GetData(0, frame.ClipRect, pixels, 0, pixels.Length);
        return pixels;
    }

    [Fact]
    public void ExtraPlayersWearTheirPalettesThroughPlayAndReset() {
        MTexture painted = Paint("characters/player/dangling71", 2, Red, Blue);
        Host.WithPads(1);
        Host.Seconds(0.8f);
        Player first = Host.P(0), second = Host.P(1);
        Palette mint = Palettes.For(1);

        // Slot 0 keeps the painted frame; slot 1 shows a copy with Mint hair and the blue moved.
        Assert.Same(painted, Frame(first.Sprite, "dangling", painted.AtlasPath));
        MTexture copy = Frame(second.Sprite, "dangling", painted.AtlasPath);
        Assert.NotSame(painted.Texture, copy.Texture);
        Color[] pixels = Pixels(copy);
        Assert.Equal(mint.Hair, pixels[0]);
        Assert.True(pixels[1].R > pixels[1].B && pixels[1].B > pixels[1].G, pixels[1].ToString());

        // A dash leaves a trail in HairUsed, the hair fades toward it, flashes on refill, then is Mint again.
        Host.Tap(1, Buttons.X);
        Assert.Contains(Draw.Calls, c => c.Kind == "Rect" && c.Color == mint.HairUsed * 0.5f);
        var hair = Enumerable.Range(0, 40).Select(_ => { Host.Step(); return second.Hair.Color; }).ToList();
        Assert.True(Vector3.Distance(hair[3].ToVector3(), mint.HairUsed.ToVector3())
            < Vector3.Distance(mint.Hair.ToVector3(), mint.HairUsed.ToVector3()) * 0.8f);
        Assert.Contains(Player.FlashHairColor, hair);
        Assert.Equal(mint.Hair, hair[^1]);
        Assert.Equal(Player.NormalHairColor, first.Hair.Color);

        second.Dashes = 2;
        Host.Step();
        Assert.Equal(mint.HairTwo, second.Hair.Color);

        // A new sprite gets the same copy again.
        second.ResetSprite(PlayerSpriteMode.Madeline);
        Assert.Same(copy, Frame(second.Sprite, "dangling", painted.AtlasPath));
    }

    [Fact]
    public void HistogramCountsOpaqueColoursAndSaveSheetWritesAPng() {
        Paint("characters/player/lookUp72", 4, new Color(17, 34, 51), new Color(17, 34, 51), new Color(17, 34, 51),
            new Color(9, 17, 25, 128), Red, Color.Transparent, new Color(17, 34, 51), Color.Transparent);
        Host.WithPads(1);

        string histogram = Palettes.Histogram(PlayerSpriteMode.Madeline, 10000);
        Assert.Contains("#112233 n=4 hue=210 sat=0.67 val=0.20", histogram);
        Assert.Equal(3, Palettes.Histogram(PlayerSpriteMode.Madeline, 2).Trim().Split('\n').Length);

        string path = Path.Combine(Path.GetTempPath(), "localcoop-palette-test.png");
        File.Delete(path);
        Assert.StartsWith("saved 32x24 from a ", Palettes.SaveSheet(1, path, 8, 6, 4));
        Assert.True(new FileInfo(path).Length > 0);
        File.Delete(path);
        Assert.Equal("ERROR: no palette for that slot", Palettes.SaveSheet(0, path, 8, 6, 4));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void PackStartsANewShelfWhenAFrameWouldOverrunTheSheet() {
        Host.Fresh();
        // Every frame known so far is mapped first, so the next sheet holds only these three.
        Palettes.Apply(new PlayerSprite(PlayerSpriteMode.Madeline), 3);
        foreach (var (n, w, h) in new[] { (73, 600, 40), (74, 600, 40), (75, 300, 20) })
            GFX.Game.Add("characters/player/climbUp" + n, new MTexture(VirtualContent.CreateTexture("characters/player/climbUp" + n, w, h, Color.Blue)));
        PlayerSprite sprite = new PlayerSprite(PlayerSpriteMode.Madeline);
        Palettes.Apply(sprite, 3);

        var clips = new[] { 73, 74, 75 }.Select(n => Frame(sprite, "climbUp", "characters/player/climbUp" + n).ClipRect).ToList();
        // The two wide frames, in either order, one per shelf; the narrow one fits beside the second.
        Assert.Equal(new[] { 1, 42 }, clips.Take(2).Select(c => c.Y).OrderBy(y => y));
        Assert.All(clips.Take(2), c => Assert.Equal(1, c.X));
        Assert.Equal(new Rectangle(602, 42, 300, 20), clips[2]);
        Assert.Equal(83, Frame(sprite, "climbUp", "characters/player/climbUp75").Texture.Height);
    }

    [Fact]
    public void RecolourSwapsHairRedsMovesTheBandAndKeepsTheRest() {
        Host.Fresh();
        MTexture painted = Paint("characters/player/duck76", 4,
            Color.Transparent, Color.White, Color.Black, new Color(0, 0, 15),
            Red, new Color(90, 26, 26), Color.Green, new Color(200, 200, 210),
            new Color(172, 50, 50, 128), Blue, new Color(30, 45, 100, 128), new Color(255, 0, 170));
        PlayerSprite sprite = new PlayerSprite(PlayerSpriteMode.Madeline);
        Palettes.Apply(sprite, 2);
        Palette honey = Palettes.For(2);
        Color[] before = Pixels(painted), after = Pixels(Frame(sprite, "duck", painted.AtlasPath));

        // Transparent, white, black, near-grey, too dark, hues outside the band: kept.
        foreach (int i in new[] { 0, 1, 2, 3, 6, 7, 8, 11 })
            Assert.Equal(before[i], after[i]);
        Assert.Equal(honey.Hair, after[4]);
        Assert.Equal(new Color(honey.Hair.R * 13 / 25, honey.Hair.G * 13 / 25, honey.Hair.B * 13 / 25), after[5]);
        // Honey moves the blue (hue 227, sat 0.7, val 0.78) to hue 188, sat 0.665, val 0.81; a
        // translucent blue is measured without its alpha and keeps it.
        Assert.Equal(new Color(69, 187, 206), after[9]);
        Assert.Equal(new Color(34, 93, 103, 128), after[10]);
    }
}
