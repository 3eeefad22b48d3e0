/*
 * Storage types for per-player colours, with no behaviour: Palette holds hair colours and hue
 * bands, and HueShift describes one band.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LocalCoop;

/// <summary>
/// One player's colour set for the player sprite.
/// </summary>
public class Palette {
    public string Name;

    /// <summary>
    /// Read by the hair and trail hooks: Hair is the normal colour, HairTwo is used at two dashes,
    /// and HairUsed is used once dashes run out.
    /// </summary>
    public Color Hair;
    public Color HairUsed;
    public Color HairTwo;

    public HueShift[] Shifts;
}

/// <summary>
/// One band of hue: where it is mapped from and to, with its hue, saturation
/// and brightness.
/// </summary>
public struct HueShift {
    public float From;
    public float To;
    public float Hue;
    public float Saturation;
    public float Brightness;

    /// <summary>
    /// Saturation and brightness default to 1 when they are left out.
    /// </summary>
    public HueShift(float from, float to, float hue, float saturation = 1f, float brightness = 1f) {
        From = from;
        To = to;
        Hue = hue;
        Saturation = saturation;
        Brightness = brightness;
    }
}
