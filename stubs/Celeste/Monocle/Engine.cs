/*
 * Stand-in for Monocle's Engine: a MonoGame Game whose graphics device is made without running the
 * game loop (SDL's offscreen driver gives a GL context with no window), and a frame step that the
 * harness calls itself: time, input, then the scene's update and render.
 */
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Engine : Game {
    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static Scene Scene { get; set; }
    public static float RawDeltaTime { get; private set; } = 1f / 60f;
    public static float DeltaTime { get; private set; } = 1f / 60f;
    public static float TimeRate { get; set; } = 1f;

    public Engine() {
        if (Environment.GetEnvironmentVariable("SDL_VIDEODRIVER") == null)
            Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "offscreen");
        Instance = this;
        Graphics = new GraphicsDeviceManager(this);
        ((IGraphicsDeviceManager)Graphics).CreateDevice();
    }

    /// <summary>Makes the engine once; later calls hand back the same one.</summary>
    public static Engine Start() => Instance ?? new Engine();

    /// <summary>One frame at 60 a second: time, input, the scene's update, then its render.</summary>
    public static void Step() {
        RawDeltaTime = 1f / 60f;
        DeltaTime = RawDeltaTime * TimeRate;
        MInput.Update();
        Scene scene = Scene;
        if (scene == null)
            return;
        scene.BeforeUpdate();
        scene.Update();
        scene.AfterUpdate();
        Monocle.Draw.Begin();
        Scene?.Render();
    }

    public static void Step(int frames) {
        for (int i = 0; i < frames; i++)
            Step();
    }
}
