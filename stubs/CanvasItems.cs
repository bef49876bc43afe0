// Stand-in for the Godot engine (not Godot's code): the node types the game uses. Nothing is drawn:
// what would be seen is kept in Visible, Position, Modulate and Text, which the `tree` command prints;
// particles and sounds print one line each instead.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }

    /// <summary>
    /// A parent that is not a Node2D counts as the origin here. Godot also applies the parents'
    /// rotation and scale, which this stub does not have.
    /// </summary>
    private Vector2 ParentGlobalPosition => GetParent() is Node2D parent ? parent.GlobalPosition : Vector2.Zero;

    public Vector2 GlobalPosition
    {
        get => ParentGlobalPosition + Position;
        set => Position = value - ParentGlobalPosition;
    }
}

// Label, Button, TextureRect, CenterContainer and ColorRect are all this one class in the stand-in.
public class Control : CanvasItem
{
    public Vector2 Position { get; set; }
    public string Text { get; set; } = "";
    public event Action Pressed;

    internal void Press() => Pressed?.Invoke();
}

public class Sprite2D : Node2D { }

// Emits mouse_entered, mouse_exited and input_event when the pointer commands reach it.
public class Area2D : Node2D { }

public class AnimatedSprite2D : Node2D
{
    public SpriteFrames SpriteFrames { get; set; }
    public Vector2 Offset { get; set; }
    public event Action AnimationFinished;

    private string animation = "";
    private bool playing;
    private double elapsed;
    private double? oneShotLength;

    public void Play(string name)
    {
        if (playing && name == animation)
            return;
        animation = name;
        playing = true;
        elapsed = 0;
        oneShotLength = SpriteFrames?.OneShotLength(name);
    }

    // A non-looping animation ends after its frames' durations at its speed; a looping one never does.
    internal override void EngineProcess(double delta)
    {
        if (!playing || oneShotLength == null)
            return;
        elapsed += delta;
        if (elapsed < oneShotLength)
            return;
        playing = false;
        EmitSignal("animation_finished");
        AnimationFinished?.Invoke();
    }
}

public class GpuParticles2D : Node2D
{
    public void Restart() => GD.Print("particles: " + PathString);
}

public class AudioStreamPlayer : Node
{
    public string Bus { get; set; } = "Master";

    public void Play(float fromPosition = 0) => GD.Print("sound: " + Name + " on bus " + Bus);
}

public static class AudioServer
{
    public static void SetBusMute(int busIdx, bool enable) => GD.Print($"audio bus {busIdx} muted: {enable}");
}

public enum MouseButton { None = 0, Left = 1, Right = 2 }

public class InputEvent
{
    public bool Pressed { get; init; }
    // The actions bound to the event's key.
    internal IReadOnlyCollection<string> Actions { get; init; } = [];
    public bool IsPressed() => Pressed;
    public bool IsActionPressed(string action) => Pressed && Actions.Contains(action);
}

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; init; }
}
