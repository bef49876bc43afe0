// Stand-in for the Godot engine (not Godot's code): resources and their loading.
// .tscn: scenes are not written, so a scene is made of the script class named like its file;
// .tres: read from disk (header, ext_resource by id, [resource] keys set on the class's fields);
// .png: a blank texture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public class Resource : GodotObject { }

public class Texture2D : Resource { }

public class PackedScene : Resource
{
    internal Type scriptClass;

    public Node Instantiate()
    {
        var node = (Node)Activator.CreateInstance(scriptClass);
        node.Name = scriptClass.Name;
        return node;
    }
}

public class SpriteFrames : Resource
{
    // As the .tres holds it: dictionaries of name, loop, speed and frames (each with a duration).
    public List<object> animations = new();

    // Seconds that one run of a non-looping animation takes; null where it loops, has no speed or is missing.
    internal double? OneShotLength(string name)
    {
        var anim = animations.Cast<Dictionary<string, object>>().FirstOrDefault(a => (string)a["name"] == name);
        if (anim == null || (bool)anim["loop"] || Convert.ToDouble(anim["speed"]) <= 0)
            return null;
        var frames = (List<object>)anim["frames"];
        return frames.Sum(f => Convert.ToDouble(((Dictionary<string, object>)f)["duration"])) / Convert.ToDouble(anim["speed"]);
    }
}

public static class GD
{
    /// <summary>
    /// Entries stay until ClearCache, while Godot drops a cached resource once nothing references
    /// it any more.
    /// </summary>
    private static readonly Dictionary<string, object> cache = new();

    public static void Print(params object[] what) => Headless.Out.WriteLine(string.Concat(what));

    public static void PrintErr(params object[] what)
    {
        Headless.ErrorCount++;
        // Godot's PrintErr writes the text unchanged to standard error; this one prefixes "ERROR:
        // " and shares the normal output.
        Headless.Out.WriteLine("ERROR: " + string.Concat(what));
    }

    public static T Load<T>(string path) where T : class
    {
        if (!cache.TryGetValue(path, out object resource))
            cache[path] = resource = LoadUncached(path);
        return resource as T;
    }

    internal static void ClearCache() => cache.Clear();

    private static object LoadUncached(string path)
    {
        switch (Path.GetExtension(path))
        {
            case ".tscn":
                return new PackedScene { scriptClass = ScriptClass(path) };
            case ".png":
                return new Texture2D();
            case ".tres":
                return new TextResourceReader(File.ReadAllText(Headless.GlobalizePath(path))).Read();
            default:
                PrintErr("No loader found for resource: " + path);
                return null;
        }
    }

    // The class of a script or scene file: ground_tile.tscn -> GroundTile, MainMenu.tscn -> MainMenu, Rock.cs -> Rock.
    internal static Type ScriptClass(string path)
    {
        string name = string.Concat(Path.GetFileNameWithoutExtension(path).Split('_').Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
        return typeof(Node).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(GodotObject).IsAssignableFrom(t))
            ?? throw new InvalidOperationException("No script class for " + path);
    }
}

// Reads the subset of Godot's text resource format that the game's resources use.
internal class TextResourceReader
{
    private readonly string text;
    private int pos;
    private readonly Dictionary<string, string> extPaths = new();

    public TextResourceReader(string text) { this.text = text; }

    public object Read()
    {
        string headerType = "";
        var keys = new Dictionary<string, object>();
        while (SkipSpace() < text.Length)
        {
            if (text[pos] == '[')
            {
                int end = text.IndexOf(']', pos);
                string header = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                var attributes = Regex.Matches(header, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                if (header.StartsWith("gd_resource"))
                    headerType = attributes["type"];
                else if (header.StartsWith("ext_resource"))
                    extPaths[attributes["id"]] = attributes["path"];
                continue;
            }
            string key = Regex.Match(text.Substring(pos), "^[\\w/]+").Value;
            pos += key.Length;
            SkipSpace();
            pos++; // '='
            keys[key] = Value();
        }
        Type type = keys.TryGetValue("script", out object script) ? GD.ScriptClass((string)script)
            : typeof(Node).Assembly.GetType("Godot." + headerType);
        object resource = Activator.CreateInstance(type);
        foreach (var (key, value) in keys.Where(k => k.Key != "script"))
            SetField(resource, key, value);
        return resource;
    }

    private static void SetField(object resource, string key, object value)
    {
        var field = resource.GetType().GetField(key);
        if (field == null)
        {
            GD.PrintErr($"{resource.GetType().Name} has no property {key}");
            return;
        }
        Type t = field.FieldType;
        field.SetValue(resource, t.IsEnum ? Enum.ToObject(t, Convert.ToInt64(value))
            : t.IsPrimitive ? Convert.ChangeType(value, t, CultureInfo.InvariantCulture)
            : value);
    }

    private int SkipSpace()
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            pos++;
        return pos;
    }

    // A value: number, bool, null, "string", &"name", [array], {dictionary}, ExtResource("id").
    private object Value()
    {
        SkipSpace();
        char c = text[pos];
        if (c == '"' || c == '&')
        {
            // &"name" is a StringName in Godot; here it becomes a plain string.
            if (c == '&') pos++;
            // No escape sequences are read, so the string ends at the next quote, where Godot's
            // format allows an escaped quote inside a string.
            int end = text.IndexOf('"', pos + 1);
            string s = text.Substring(pos + 1, end - pos - 1);
            pos = end + 1;
            return s;
        }
        if (c == '[' || c == '{')
        {
            pos++;
            var list = new List<object>();
            var dict = new Dictionary<string, object>();
            while (SkipSpace() < text.Length && text[pos] != (c == '[' ? ']' : '}'))
            {
                if (text[pos] == ',') { pos++; continue; }
                object item = Value();
                if (c == '[') { list.Add(item); continue; }
                SkipSpace();
                pos++; // ':'
                dict[(string)item] = Value();
            }
            pos++;
            return c == '[' ? list : dict;
        }
        string word = Regex.Match(text.Substring(pos), "^[\\w.+-]+").Value;
        pos += word.Length;
        if (word == "ExtResource")
        {
            pos++; // '('
            string id = (string)Value();
            SkipSpace();
            pos++; // ')'
            string path = extPaths[id];
            // A .cs reference stays its path string, where Godot would load a Script resource;
            // Read later turns that path into a class.
            return path.EndsWith(".cs") ? path : GD.Load<object>(path);
        }
        if (word == "true" || word == "false")
            return word == "true";
        if (word == "null")
            return null;
        return long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l
            : double.Parse(word, CultureInfo.InvariantCulture);
    }
}
