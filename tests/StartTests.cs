/*
 * One test checks the root's children and the window title at the main menu. The other starts a
 * game and checks the board before and after the one-second entry fade.
 */
using System.Linq;
using Godot;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartMakesTheAutoloadsAndShowsTheMainMenu()
    {
        var play = new Play();
        string printed = play.Do("tree");

        // Autoloads come first, in the project's order, and the main scene last, which Play.Scene
        // relies on.
        Assert.Equal(new[] { "SignalBus", "GlobalState", "AudioMaster", "MainMenu" }, Headless.Tree.Root.GetChildren().Select(n => n.Name));
        Assert.IsType<PhantomWarlock.MainMenu>(play.Scene);
        // fps 60 follows from the fixed 1/60 s frame.
        Assert.Contains("title: Phantom Warlock | version: 1.0 | fps: 60 | 1920x1080", printed);
    }

    [Fact]
    public void NewGameSetsUpThreeLayersAndWaitsForTheFade()
    {
        var play = new Play();
        // The X key and the tile click come during the entry fade and are expected to change
        // nothing.
        play.Do("click btnStart", "wait 0.1", "key X", "click " + Play.Tile(1, 4, 6));

        Assert.Equal(3 * 9 * 14, play.Node("FieldHolder").GetChildren().Count);
        Assert.Equal(play.TilePosition(0, 4, 7), ((Node2D)play.Unit('A')).Position);
        Assert.Equal(play.TilePosition(1, 4, 7), ((Node2D)play.Unit('B')).Position);
        Assert.Equal(new[] { true, true, false }, new[] { 'A', 'B', 'C' }.Select(c => play.Unit(c).Visible));
        // Every enemy starts more than four steps, column distance plus row distance, from (4,7).
        Assert.All(play.Enemies, e => Assert.True(System.Math.Abs(e.posX - 4) + System.Math.Abs(e.posY - 7) > 4));
        Assert.Equal("100", play.Text("lblValueEnergy"));
        Assert.Equal("1", play.Text("lblLevel"));
        Assert.True(((CanvasItem)play.Node("GameUI/tr3_full")).Visible);
        Assert.Equal(GameScreen.GameState.loading, play.Screen.currentGameState);

        play.Do("wait 1");
        Assert.Equal(GameScreen.GameState.playingPlayer, play.Screen.currentGameState);
        Assert.Equal("100", play.Text("lblValueEnergy"));
        Assert.Equal(play.TilePosition(1, 4, 7), ((Node2D)play.Unit('B')).Position);
    }
}
