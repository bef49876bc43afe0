/*
 * Each test drives the game through Play with the headless pointer and key commands. It then
 * checks tile tints, reach markers, the printed sound and bus lines, or which scene is current.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Xunit;

// Pointer highlights, menus, sound.
public class ScreenTests
{
    /// <summary>
    /// Tiles are found by layer, column and row through Play.Tile, e.g. (1,2,3) gives index
    /// 1*126+2*14+3=157, so the node is GroundTile158.
    /// </summary>
    private static Color TileColor(Play play, int layer, int x, int y) => ((CanvasItem)play.Node(Play.Tile(layer, x, y))).Modulate;
    private static bool Reach(Play play, int layer, int x, int y) => ((CanvasItem)play.Node(Play.Tile(layer, x, y) + "/spriteAttackIndicator")).Visible;

    [Fact]
    public void HoverLightsTheTileOnAllLayersAndLeavingClearsIt()
    {
        var play = Play.NewGame().Arrange();

        play.Do("hover " + Play.Tile(1, 2, 3));
        // The hovered tile takes one tint; the tiles at the same column and row on the other
        // layers take another.
        Assert.Equal(new Color(1.0f, 0.2f, 0.3f, 1.0f), TileColor(play, 1, 2, 3));
        Assert.Equal(new Color(0.6f, 0.4f, 0.9f, 1.0f), TileColor(play, 0, 2, 3));
        Assert.Equal(new Color(0.6f, 0.4f, 0.9f, 1.0f), TileColor(play, 2, 2, 3));

        play.Do("leave " + Play.Tile(1, 2, 3));
        Assert.Equal(GroundTile.mouseOffColor, TileColor(play, 1, 2, 3));
        Assert.Equal(GroundTile.mouseOffColor, TileColor(play, 0, 2, 3));
    }

    [Fact]
    public void HoveringAnEnemyMarksItsReach()
    {
        var play = Play.NewGame().Arrange(("melee", 2, 3, 1), ("ranged", 6, 10, 0));

        play.Do("hover " + Play.Tile(1, 2, 3));
        // The melee enemy at (2,3) marks its diagonal neighbours on its own layer, but not (4,3),
        // two columns away.
        Assert.True(Reach(play, 1, 1, 2));
        Assert.True(Reach(play, 1, 3, 4));
        Assert.False(Reach(play, 1, 4, 3));

        // Leaving first clears the melee enemy's marks before the ranged one is hovered.
        play.Do("leave " + Play.Tile(1, 2, 3), "hover " + Play.Tile(0, 6, 10));
        Assert.False(Reach(play, 1, 1, 2));
        // The ranged enemy at (6,10) on layer 0 marks (6,6) on layers 0 and 2 but not 1. It also
        // marks (8,12), two steps diagonally, but not (7,12).
        Assert.True(Reach(play, 0, 6, 6));
        Assert.True(Reach(play, 2, 6, 6));
        Assert.True(Reach(play, 0, 8, 12));
        Assert.False(Reach(play, 0, 7, 12));
        Assert.False(Reach(play, 1, 6, 6));
    }

    [Fact]
    public void EscapeFadesOutToTheMainMenu()
    {
        var play = Play.NewGame();

        string printed = play.Do("key Escape", "wait 0.1");

        Assert.Contains("sound: SFXUIOpenWindow", printed);
        Assert.IsType<PhantomWarlock.MainMenu>(play.Scene);
    }

    [Fact]
    public void MAndNToggleTheMusicAndEffectsBuses()
    {
        var play = new Play();

        // The first M mutes bus 1, and the UI click on the SFX bus is the last line printed.
        Assert.EndsWith("audio bus 1 muted: True\nsound: SFXUIClick on bus SFX\n", play.Do("key M"));
        Assert.Contains("audio bus 1 muted: False", play.Do("key M"));
        Assert.Contains("audio bus 2 muted: True", play.Do("key N"));
        // Pressed in the same frame, each key toggles its own bus once.
        Assert.Matches("^audio bus 1 muted: True\n.*\naudio bus 2 muted: False\n.*\n$", play.Do("key M N"));
    }

    [Fact]
    public void EverySoundTheGamePlaysIsMapped()
    {
        var play = new Play();
        var root = new DirectoryInfo(Directory.GetCurrentDirectory());
        while (!File.Exists(Path.Combine(root.FullName, "src", "project.godot")))
            root = root.Parent;
        string src = Path.Combine(root.FullName, "src");
        // Collects every quoted SFX name in the game's sources, the list in AudioMaster included.
        // Each must resolve to a player node under /root/AudioMaster.
        var names = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(SFX\\w+)\"").Select(m => m.Groups[1].Value)).Distinct().ToList();

        // Guards against an empty scan, which would let the next assertion pass with nothing
        // checked.
        Assert.Contains("SFXMovingEnemy", names);
        Assert.All(names, name => Assert.IsType<AudioStreamPlayer>(Headless.Tree.Root.GetNodeOrNull("/root/AudioMaster/" + name)));
    }

    [Fact]
    public void QuitFromTheMainMenuEndsTheProgram()
    {
        var play = new Play();

        play.Do("click btnQuit");

        Assert.True(Headless.Quitting);
    }
}
