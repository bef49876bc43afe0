// Stand-in for the Godot engine (not Godot's code): objects, signals, the node tree and the scene tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute { }

public class GodotObject
{
    private readonly Dictionary<string, List<Callable>> connections = new();
    internal bool freed;

    public void Connect(string signal, Callable callable)
    {
        if (!connections.TryGetValue(signal, out var list))
            connections[signal] = list = new List<Callable>();
        // Any signal name is taken and a repeat connection is added again; Godot rejects an
        // unknown signal or a duplicate connection with an error.
        list.Add(callable);
    }

    public void EmitSignal(string signal, params object[] args)
    {
        if (connections.TryGetValue(signal, out var list))
            foreach (Callable callable in list.ToArray())
                callable.Call(args);
    }
}

// A method of an object, called by name (public or private) with the signal's arguments.
public readonly struct Callable
{
    private readonly GodotObject target;
    private readonly string method;

    public Callable(GodotObject target, string method)
    {
        this.target = target;
        this.method = method;
    }

    internal void Call(object[] args)
    {
        if (target.freed)
            return;
        MethodInfo info = null;
        for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
            info = type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (info == null || info.GetParameters().Length != args.Length)
        {
            GD.PrintErr($"Error calling method from signal: {target.GetType().Name}::{method} with {args.Length} arguments");
            return;
        }
        GodotObject receiver = target;
        Headless.Guard(() => info.Invoke(receiver, BindingFlags.DoNotWrapExceptions, null, args, null));
    }
}

public class Node : GodotObject
{
    private string name = "";
    private Node parent;
    private readonly List<Node> children = new();
    private readonly HashSet<string> childNames = new();
    private bool ready;
    internal bool insideTree;

    public string Name
    {
        get => name;
        set
        {
            if (parent == null) { name = value; return; }
            parent.childNames.Remove(name);
            name = parent.UniqueChildName(value);
            parent.childNames.Add(name);
        }
    }

    public virtual void _Ready() { }
    public virtual void _Input(InputEvent inputEvent) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Process(double delta) { }
    // The engine's own work for a node after the scripts' _Process (animations).
    internal virtual void EngineProcess(double delta) { }

    public SceneTree GetTree() => SceneTree.Current;
    public Node GetParent() => parent;
    public Godot.Collections.Array<Node> GetChildren() => new(children);

    // A duplicate sibling name gets a number, as Godot's readable names do: Enemy, Enemy2, Enemy3.
    private string UniqueChildName(string wanted)
    {
        if (!childNames.Contains(wanted))
            return wanted;
        string stem = wanted.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        int number = 2;
        while (childNames.Contains(stem + number))
            number++;
        return stem + number;
    }

    public void AddChild(Node child)
    {
        // A child that already has a parent is not checked for, while Godot refuses to add it and
        // reports an error.
        if (child.name == "")
            child.name = child.GetType().Name;
        child.name = UniqueChildName(child.name);
        childNames.Add(child.name);
        child.parent = this;
        children.Add(child);
        if (insideTree)
        {
            child.PropagateEnterTree();
            child.PropagateReady();
        }
    }

    public void RemoveChild(Node child)
    {
        // A node that is not a child returns quietly here; Godot reports an error.
        if (!children.Remove(child))
            return;
        childNames.Remove(child.name);
        child.parent = null;
        child.PropagateExitTree();
    }

    public void QueueFree() => SceneTree.Current.queuedFree.Add(this);

    private void PropagateEnterTree()
    {
        insideTree = true;
        foreach (Node child in children.ToArray())
            child.PropagateEnterTree();
    }

    private void PropagateExitTree()
    {
        insideTree = false;
        foreach (Node child in children.ToArray())
            child.PropagateExitTree();
    }

    // Children are ready before their parent; _Ready runs once in a node's life.
    internal void PropagateReady()
    {
        foreach (Node child in children.ToArray())
            child.PropagateReady();
        if (!ready && insideTree)
        {
            ready = true;
            Headless.Guard(_Ready);
        }
    }

    internal void Free()
    {
        parent?.RemoveChild(this);
        foreach (Node node in SubtreePreOrder())
            node.freed = true;
    }

    internal List<Node> SubtreePreOrder(List<Node> nodes = null)
    {
        nodes ??= new List<Node>();
        nodes.Add(this);
        foreach (Node child in children)
            child.SubtreePreOrder(nodes);
        return nodes;
    }

    internal string PathString => parent == null ? "/" + name : parent.PathString + "/" + name;

    /// <summary>
    /// In Godot a missing node logs an error and gives null instead of being made.
    /// </summary>
    public T GetNode<T>(string path) where T : class => (T)(object)FindNode(path, typeof(T), true, true);
    public Node GetNode(string path) => FindNode(path, null, true, true);
    public Node GetNodeOrNull(string path) => FindNode(path, null, false, false);

    // Scenes are not written: a relative or %unique node that is not there yet is made on demand,
    // of the asked type, or a Control where none is asked (and for the steps between).
    internal Node FindNode(string path, Type type, bool make, bool complain)
    {
        Node node = this;
        if (path.StartsWith("/"))
        {
            node = SceneTree.Current.Root;
            path = path.StartsWith("/root") ? path.Substring(5).TrimStart('/') : "\u0000";
            make = false;
        }
        string[] steps = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < steps.Length && node != null; i++)
        {
            string step = steps[i];
            Node next = step.StartsWith("%") ? node.SubtreePreOrder().Skip(1).FirstOrDefault(n => n.name == step.Substring(1))
                : node.children.FirstOrDefault(n => n.name == step);
            if (next == null && make)
            {
                next = (Node)Activator.CreateInstance(i == steps.Length - 1 && type != null ? type : typeof(Control));
                next.name = step.TrimStart('%');
                node.AddChild(next);
            }
            node = next;
        }
        if (node == null && complain)
            GD.PrintErr($"Node not found: \"{path}\" (relative to \"{PathString}\").");
        return node;
    }
}

public class SceneTree
{
    internal static SceneTree Current;
    internal readonly List<Node> queuedFree = new();
    internal string pendingScene;
    internal bool quitRequested;
    internal Node CurrentScene;

    public Node Root { get; } = new Node { Name = "root" };

    // The current scene is freed and the new one made under the root at the end of the frame.
    public void ChangeSceneToFile(string path) => pendingScene = path;

    /// <summary>
    /// The exit code is dropped here; Godot passes it on as the process exit code.
    /// </summary>
    public void Quit(int exitCode = 0) => quitRequested = true;
}
