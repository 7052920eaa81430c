// Stand-in for the game: its rebindable controls, read by name (buttons and vectors).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InputManager
{
    public class ButtonInput
    {
        public bool Down;
        public bool Pressed;
        public bool Up;
    }

    public class VectorInput
    {
        public Vector2 vector;
        public Vector2 Value => vector;
    }

    private class ButtonState { public bool held, pendingDown, pendingUp; public int downFrame = -10, upFrame = -10; }

    private static readonly Dictionary<string, ButtonState> buttons = new Dictionary<string, ButtonState>();
    private static readonly Dictionary<string, Vector2> vectors = new Dictionary<string, Vector2>();

    // Stand-in only: the host presses and releases buttons by name (the edge shows on the next read), and sets vectors.
    public static void SetButton(string name, bool held)
    {
        if (name == null) return;
        if (!buttons.TryGetValue(name, out var s)) buttons[name] = s = new ButtonState();
        if (held && !s.held) s.pendingDown = true;
        if (!held && s.held) s.pendingUp = true;
        s.held = held;
    }

    public static void SetVector(string name, Vector2 v) { vectors[name] = v; }

    public static void ClearAll() { buttons.Clear(); vectors.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ButtonInput GetButton(string name)
    {
        var r = new ButtonInput();
        if (name != null && buttons.TryGetValue(name, out var s))
        {
            int f = Time.frameCount;
            if (s.pendingDown) { s.pendingDown = false; s.downFrame = f; }
            if (s.pendingUp && s.downFrame != f) { s.pendingUp = false; s.upFrame = f; }
            r.Down = s.downFrame == f;
            r.Pressed = s.held || r.Down;
            r.Up = s.upFrame == f;
        }
        return r;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static VectorInput GetVector(string name)
    {
        var r = new VectorInput();
        if (name != null && vectors.TryGetValue(name, out var v)) r.vector = v;
        return r;
    }
}
