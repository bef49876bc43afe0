// Stand-in for the Godot engine (not Godot's code): the headless start. It reads src/project.godot,
// makes the autoloads and the main scene, runs frames of 1/60 s and takes commands, one a line, in
// place of the keyboard, the pointer and the screen:
//   key NAME...         a letter, Escape or Enter: the actions bound to it fire for one frame;
//                       several keys are pressed in the same frame, one input event each
//   click PATH [right]  the first Area2D or Control at or under PATH is clicked (one frame)
//   hover PATH          mouse_entered on the first Area2D at or under PATH (one frame)
//   leave PATH          mouse_exited on it (one frame)
//   wait SECONDS        runs that many seconds of frames
//   tree [PATH]         prints the window title, then the node and its children
//   quit
// PATH is relative to the current scene unless it starts with '/'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public static class Headless
{
    public const double FrameTime = 1.0 / 60.0;
    private const long KeyEscape = 4194305;
    private const long KeyEnter = 4194309;

    public static TextWriter Out = Console.Out;
    public static int ErrorCount;
    internal static IReadOnlyList<InputEvent> FrameEvents = [];
    internal static Vector2I WindowSize;
    internal static string WindowTitle = "";
    private static string projectDir;
    private static readonly List<(string action, long key)> actionKeys = new();
    private static SceneTree tree;

    public static SceneTree Tree => tree;
    public static bool Quitting => tree.quitRequested;

    public static int Main()
    {
        Start(Console.Out);
        string line;
        while (!Quitting && (line = Console.In.ReadLine()) != null)
            Command(line);
        return ErrorCount == 0 ? 0 : 1;
    }

    // Finds src/project.godot in the working directory or above it, makes the autoloads in order
    // under /root, then the main scene, and runs the first frame.
    public static void Start(TextWriter output)
    {
        Out = output;
        ErrorCount = 0;
        FrameEvents = [];
        actionKeys.Clear();
        GD.ClearCache();
        projectDir = null;
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null && projectDir == null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "project.godot")))
                projectDir = Path.Combine(dir.FullName, "src");
        var settings = ReadProjectSettings(Path.Combine(projectDir ?? throw new FileNotFoundException("src/project.godot"), "project.godot"));
        WindowSize = new Vector2I(int.Parse(settings["display/window/size/viewport_width"]), int.Parse(settings["display/window/size/viewport_height"]));
        foreach (var (key, value) in settings.Where(s => s.Key.StartsWith("input/")))
            foreach (Match m in Regex.Matches(value, "\"physical_keycode\":(\\d+)"))
                actionKeys.Add((key.Substring(6), long.Parse(m.Groups[1].Value)));

        tree = SceneTree.Current = new SceneTree();
        tree.Root.insideTree = true;
        foreach (var (key, value) in settings.Where(s => s.Key.StartsWith("autoload/")))
        {
            var node = (Node)Activator.CreateInstance(GD.ScriptClass(value.TrimStart('*')));
            node.Name = key.Substring(9);
            tree.Root.AddChild(node);
        }
        ChangeScene(settings["application/run/main_scene"]);
        RunFrame();
    }

    // section/key -> value, values over several lines joined, quotes of plain strings dropped.
    private static Dictionary<string, string> ReadProjectSettings(string file)
    {
        var settings = new Dictionary<string, string>();
        string section = "", key = null;
        foreach (string line in File.ReadLines(file))
        {
            Match setting = Regex.Match(line, "^([\\w/]+)=(.*)$");
            if (line.StartsWith("["))
                section = line.Trim('[', ']') + "/";
            else if (setting.Success)
                settings[key = section + setting.Groups[1].Value] = Regex.Replace(setting.Groups[2].Value, "^\"(.*)\"$", "$1");
            else if (key != null && !line.StartsWith(";"))
                settings[key] += "\n" + line;
        }
        return settings;
    }

    internal static string GlobalizePath(string path) => Path.Combine(projectDir, path.Replace("res://", ""));

    private static void ChangeScene(string path)
    {
        tree.CurrentScene?.Free();
        tree.CurrentScene = GD.Load<PackedScene>(path).Instantiate();
        tree.Root.AddChild(tree.CurrentScene);
    }

    // Godot logs an exception in a script's callback and goes on.
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PrintErr(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
    }

    // One frame: input, _Input on every node for each event, _PhysicsProcess, _Process, animations, then the frame's end.
    private static void RunFrame(IReadOnlyList<InputEvent> inputEvents = null, Action pointer = null)
    {
        FrameEvents = inputEvents ?? [];
        foreach (InputEvent inputEvent in FrameEvents)
            ForEachNode(node => node._Input(inputEvent));
        pointer?.Invoke();
        // There is exactly one physics step per frame, with the same 1/60 s as _Process. Godot
        // runs physics at its own tick rate, which can be zero or several steps in one frame.
        ForEachNode(node => node._PhysicsProcess(FrameTime));
        ForEachNode(node => node._Process(FrameTime));
        ForEachNode(node => node.EngineProcess(FrameTime));

        FrameEvents = [];
        foreach (Node node in tree.queuedFree.ToArray())
            node.Free();
        tree.queuedFree.Clear();
        if (tree.pendingScene != null)
        {
            string path = tree.pendingScene;
            tree.pendingScene = null;
            ChangeScene(path);
        }
    }

    // Over a copy of the tree: the scripts change it as they go.
    private static void ForEachNode(Action<Node> call)
    {
        foreach (Node node in tree.Root.SubtreePreOrder())
            if (node.insideTree && !node.freed)
                Guard(() => call(node));
    }

    public static void Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        switch (words[0])
        {
            case "key" when words.Length >= 2:
                PressKeys(words.Skip(1));
                break;
            case "click" when words.Length == 2 || words.Length == 3 && words[2] == "right":
                // A click is only a press, with no release event after it. In Godot a mouse click
                // also produces a release event.
                var click = new InputEventMouseButton { ButtonIndex = words.Length == 3 ? MouseButton.Right : MouseButton.Left, Pressed = true };
                Point(words[1], click, area =>
                {
                    area.EmitSignal("mouse_entered");
                    area.EmitSignal("input_event", tree.Root, click, 0);
                });
                break;
            case "hover" when words.Length == 2:
                Point(words[1], null, area => area.EmitSignal("mouse_entered"));
                break;
            case "leave" when words.Length == 2:
                Point(words[1], null, area => area.EmitSignal("mouse_exited"));
                break;
            case "wait" when words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                for (int frame = 0; frame < Math.Round(seconds / FrameTime) && !Quitting; frame++)
                    RunFrame();
                break;
            case "tree" when words.Length <= 2:
                Node start = words.Length == 2 ? Find(words[1]) : tree.CurrentScene;
                if (start == null)
                    break;
                GD.Print("title: " + WindowTitle);
                PrintNode(start, 0);
                break;
            case "quit" when words.Length == 1:
                tree.Quit();
                break;
            default:
                GD.PrintErr("Unknown command: " + line);
                break;
        }
    }

    private static void PressKeys(IEnumerable<string> names)
    {
        var keyEvents = new List<InputEvent>();
        foreach (string name in names)
        {
            long code = name.Length == 1 && char.IsAsciiLetter(name[0]) ? char.ToUpperInvariant(name[0])
                : name.Equals("Escape", StringComparison.OrdinalIgnoreCase) ? KeyEscape
                : name.Equals("Enter", StringComparison.OrdinalIgnoreCase) ? KeyEnter
                : -1;
            if (code < 0)
            {
                GD.PrintErr("Unknown key: " + name);
                return;
            }
            keyEvents.Add(new InputEvent { Pressed = true, Actions = actionKeys.Where(a => a.key == code).Select(a => a.action).ToList() });
        }
        RunFrame(keyEvents);
    }

    private static Node Find(string path)
    {
        Node node = (path.StartsWith("/") ? tree.Root : tree.CurrentScene).FindNode(path, null, false, false);
        if (node == null)
            GD.PrintErr("No node at: " + path);
        return node;
    }

    // The pointer at the first Area2D or Control at or under PATH: an Area2D gets the signals,
    // a Control (a button) is pressed.
    private static void Point(string path, InputEvent inputEvent, Action<Area2D> onArea)
    {
        Node target = Find(path)?.SubtreePreOrder().FirstOrDefault(n => n is Area2D || n is Control);
        if (target == null)
        {
            GD.PrintErr("Nothing to point at under: " + path);
            return;
        }
        RunFrame(inputEvent == null ? null : [inputEvent], () =>
        {
            if (target is Area2D area)
                onArea(area);
            else if (inputEvent != null)
                ((Control)target).Press();
        });
    }

    private static void PrintNode(Node node, int depth)
    {
        string line = new string(' ', depth * 2) + node.Name + " " + node.GetType().Name;
        if (node is CanvasItem item)
            line += " visible=" + (item.Visible ? "true" : "false");
        if (node is Node2D node2D)
            line += " position=" + node2D.Position;
        if (node is Control control)
            line += " position=" + control.Position + (control.Text != "" ? " text=\"" + control.Text.Replace("\n", "\\n") + "\"" : "");
        if (node is CanvasItem canvasItem)
            line += " modulate=" + canvasItem.Modulate;
        GD.Print(line);
        foreach (Node child in node.GetChildren())
            PrintNode(child, depth + 1);
    }
}
