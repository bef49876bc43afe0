// Stand-in for the Godot engine (not Godot's code): engine, clock, input, window.
using System.Diagnostics;
using System.Linq;

namespace Godot;

public static class Engine
{
    // Frames run at a fixed 1/60 s.
    public static double GetFramesPerSecond() => System.Math.Round(1.0 / Headless.FrameTime);
}

public static class Time
{
    private static readonly Stopwatch sinceStart = Stopwatch.StartNew();

    public static ulong GetTicksUsec() => (ulong)(sinceStart.Elapsed.Ticks / 10);
}

public static class Input
{
    // True in the frame in which a key bound to the action was pressed.
    public static bool IsActionJustPressed(string action) => Headless.FrameEvents.Any(e => e.IsActionPressed(action));
}

public static class DisplayServer
{
    public static Vector2I WindowGetSize() => Headless.WindowSize;

    public static void WindowSetTitle(string title) => Headless.WindowTitle = title;
}
