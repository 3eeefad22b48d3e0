/*
 * Stand-in for Monocle's SineWave, Coroutine and Tween components: a counter that runs with game
 * time, an enumerator stepped once a frame (floats wait, nested enumerators run inside), and the
 * tween's type alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle;

/// <summary>A wave whose Counter advances by DeltaTime each frame; Value is its sine.</summary>
public class SineWave : Component {
    public float Frequency;
    public float Counter;

    public SineWave(float frequency = 1f, float offset = 0f) : base(true, false) {
        Frequency = frequency;
        Counter = offset;
    }

    public float Value => (float)Math.Sin(Counter * MathHelper.TwoPi * Frequency);

    public override void Update() => Counter += Engine.DeltaTime;
}

/// <summary>
/// Steps its enumerator once a frame: a yielded float (or int) waits that many seconds, a yielded
/// IEnumerator runs nested until it ends, anything else (null) waits one frame.
/// </summary>
public class Coroutine : Component {
    readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    readonly bool removeOnComplete;
    float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
        this.removeOnComplete = removeOnComplete;
        stack.Push(functionCall);
    }

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        while (stack.Count > 0) {
            IEnumerator top = stack.Peek();
            if (!top.MoveNext()) {
                stack.Pop();
                continue;
            }
            switch (top.Current) {
                case IEnumerator nested:
                    stack.Push(nested);
                    continue;
                case float seconds:
                    waitTimer = seconds;
                    break;
                case int seconds:
                    waitTimer = seconds;
                    break;
            }
            return;
        }
        Active = false;
        if (removeOnComplete)
            RemoveSelf();
    }
}

/// <summary>A timed tween; the mod only names the type.</summary>
public class Tween : Component {
    public Tween() : base(true, false) {
    }
}
