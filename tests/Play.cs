using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the game in process through the headless start, one command at a time.
public sealed class Play
{
    private readonly StringWriter output = new();
    private int read;

    /// <summary>
    /// Headless keeps its state in statics, so each Play restarts the whole game. For the same
    /// reason the tests must run one at a time, as the assembly attribute sets.
    /// </summary>
    public Play() => Headless.Start(output);

    // Runs the commands and returns what they printed.
    public string Do(params string[] commands)
    {
        foreach (string command in commands)
            Headless.Command(command);
        string all = output.ToString();
        // read marks how much output earlier calls already returned, so each Do gives back only
        // its own commands' output.
        string printed = all.Substring(read);
        read = all.Length;
        // A command that printed an error fails the test.
        Assert.DoesNotContain("ERROR:", printed);
        return printed;
    }

    // A new game, past its entry fade.
    public static Play NewGame()
    {
        var play = new Play();
        play.Do("key Enter", "wait 1");
        return play;
    }

    /// <summary>
    /// The current scene is added under root after the autoloads, so it is the last child.
    /// </summary>
    public Node Scene => Headless.Tree.Root.GetChildren().Last();
    public GameScreen Screen => (GameScreen)Scene;
    public Node Node(string path) => Scene.GetNodeOrNull(path);
    public string Text(string label) => ((Control)Node("GameUI/" + label)).Text;
    public List<Enemy> Enemies => Node("enemyHolder").GetChildren().Cast<Enemy>().ToList();
    public Rock Rock => (Rock)Node("rockHolder").GetChildren().Single();

    // Nodes made one after another get numbered names: GroundTile, GroundTile2, ...
    private static string Numbered(string name, int index) => index == 0 ? name : name + (index + 1);
    /// <summary>
    /// Each layer has 126 = 9 × 14 tiles, so x runs 0 to 8 and y 0 to 13. For example, Tile(1, 2,
    /// 3) is index 126 + 28 + 3 = 157, which is named GroundTile158.
    /// </summary>
    public static string Tile(int layer, int x, int y) => "FieldHolder/" + Numbered("GroundTile", layer * 126 + x * 14 + y);
    public static string Particles(int layer, int x, int y) => "particles: /root/GameScreen/explosions/" + Numbered("Explosion", layer * 126 + x * 14 + y) + "/GPUParticles2D";
    public Vector2 TilePosition(int layer, int x, int y) => ((Node2D)Node(Tile(layer, x, y))).Position;
    public CanvasItem Unit(char letter) => (CanvasItem)Node("PlayerUnit_" + letter);

    public static EnemyRes Kind(string name) => GD.Load<EnemyRes>("res://entities/enemies/res/enemy_" + name + ".tres");

    // Puts the level's enemies where a test wants them, with the kinds it names; the rest go far away.
    public Play Arrange(params (string kind, int x, int y, int layer)[] places)
    {
        // far has three entries, so this expects at most three enemies. An enemy at index i that
        // no place names goes to far[i] on layer i.
        var far = new[] { (0, 0), (8, 0), (0, 13) };
        for (int i = 0; i < Enemies.Count; i++)
        {
            var (kind, x, y, layer) = i < places.Length ? places[i] : ("melee", far[i].Item1, far[i].Item2, i);
            Enemies[i].Setup(Screen, Kind(kind), x, y, layer, null, null);
        }
        // The rock goes to the corner (8,13) on layer 0, out of the way, unless a test moves it.
        Rock.Setup(Screen, 8, 13, 0);
        return this;
    }
}
