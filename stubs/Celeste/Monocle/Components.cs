/*
 * Stand-in for Monocle's SineWave, Coroutine and Tween components: a counter that runs with game
 * time, an enumerator stepped once a frame (floats wait, nested enumerators run inside), a timed tween.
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

    public bool Finished { get; private set; }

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
        Finished = true;
        Active = false;
        if (removeOnComplete)
            RemoveSelf();
    }
}

/// <summary>Runs for Duration seconds, calling OnUpdate each frame and OnComplete at the end, then removes itself.</summary>
public class Tween : Component {
    public float Duration;
    public float TimeLeft;
    public Action<Tween> OnUpdate;
    public Action<Tween> OnComplete;

    public Tween(float duration, Action<Tween> onUpdate = null, Action<Tween> onComplete = null) : base(true, false) {
        Duration = TimeLeft = duration;
        OnUpdate = onUpdate;
        OnComplete = onComplete;
    }

    /// <summary>How far through it is, 0 to 1.</summary>
    public float Percent => Duration <= 0f ? 1f : MathHelper.Clamp(1f - TimeLeft / Duration, 0f, 1f);

    public override void Update() {
        TimeLeft = Math.Max(0f, TimeLeft - Engine.DeltaTime);
        OnUpdate?.Invoke(this);
        if (TimeLeft > 0f)
            return;
        OnComplete?.Invoke(this);
        Active = false;
        RemoveSelf();
    }
}
