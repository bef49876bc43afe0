/*
 * Each test starts a game with the units at column 4, row 7 and places the enemies with Arrange.
 * It then hands the turn over with a key and waits two seconds of frames, so the enemy turn and
 * its animations finish before hearts, positions, sounds and particles are read.
 */
using System.Linq;
using Godot;
using Xunit;

// The enemies' turn, losing, and clearing a level.
public class EnemyTurnTests
{
    private static bool Shown(Play play, string heart) => ((CanvasItem)play.Node("GameUI/" + heart)).Visible;

    [Fact]
    public void MeleeStrikesRangedShootsAndTheRestStepCloser()
    {
        var play = Play.NewGame().Arrange(("melee", 5, 7, 1), ("ranged", 4, 3, 0), ("melee", 0, 0, 2));

        // Z skips the player's turn, so only the enemies act.
        string printed = play.Do("key Z", "wait 2");

        // Two hits leave only the first of the three starting hearts shown.
        Assert.Equal(new[] { true, false, false }, new[] { "tr1_full", "tr2_full", "tr3_full" }.Select(h => Shown(play, h)));
        // The ranged shot from row 3 lights every tile of column 4 on layer 0, rows 4 to 7, down
        // to the player.
        Assert.All(Enumerable.Range(4, 4), y => Assert.Contains(Play.Particles(0, 4, y), printed));
        Assert.Contains("sound: SFXHittingPlayer", printed);
        // The far melee enemy steps diagonally from (0,0) to (1,1), while the one already beside
        // the player stays put.
        Assert.Equal((1, 1), (play.Enemies[2].posX, play.Enemies[2].posY));
        Assert.Equal((5, 7), (play.Enemies[0].posX, play.Enemies[0].posY));
        Assert.Equal(GameScreen.GameState.playingPlayer, play.Screen.currentGameState);
    }

    [Fact]
    public void ARockInTheLineStopsARangedShot()
    {
        var play = Play.NewGame().Arrange(("ranged", 4, 3, 0));
        // Moves the rock, which Arrange placed at (8,13), into the shot's line between row 3 and
        // row 7; the ranged enemy then steps one row closer instead of firing.
        play.Rock.Setup(play.Screen, 4, 5, 0);

        string printed = play.Do("key Z", "wait 2");

        Assert.True(Shown(play, "tr3_full"));
        Assert.DoesNotContain(Play.Particles(0, 4, 7), printed);
        Assert.Equal((4, 4), (play.Enemies[0].posX, play.Enemies[0].posY));
    }

    [Fact]
    public void NoHeartsLeftIsGameOverAndRStartsAgain()
    {
        var play = Play.NewGame().Arrange(("melee", 5, 7, 1), ("melee", 3, 7, 1), ("melee", 4, 6, 0));

        // X only reaches layer 2, where no enemy stands, so all three adjacent melee enemies
        // strike and take the last hearts.
        string printed = play.Do("key X", "wait 2");

        Assert.Contains("sound: SFXGameLoss", printed);
        Assert.Equal(GameScreen.GameState.gameOver, play.Screen.currentGameState);
        Assert.True(((CanvasItem)play.Node("GameUI/mcRoot/ccGameOver")).Visible);
        Assert.Contains("you reached level 1!\nBetter luck next time!\n\nPress [R] to start again", play.Text("mcRoot/ccGameOver/mcGameOver/mcContent/Label"));
        Assert.False(Shown(play, "tr1_full"));
        // After game over the skip button does nothing.
        Assert.DoesNotContain("SFXAbilityStand", play.Do("click GameUI/btnSkip", "wait 2"));
        Assert.Equal(GameScreen.GameState.gameOver, play.Screen.currentGameState);

        play.Do("key R", "wait 0.1");
        Assert.False(((CanvasItem)play.Node("GameUI/mcRoot/ccGameOver")).Visible);
        Assert.Equal(GameScreen.GameState.playingPlayer, play.Screen.currentGameState);
        Assert.Equal(("100", "1"), (play.Text("lblValueEnergy"), play.Text("lblLevel")));
        Assert.True(Shown(play, "tr3_full"));
        Assert.Equal(3, play.Enemies.Count);
    }

    [Fact]
    public void TheLevelClearsOnceTheLastEnemyHasFinishedDying()
    {
        var play = Play.NewGame().Arrange(("melee", 4, 0, 0), ("melee", 0, 7, 2), ("melee", 6, 9, 1));

        // B, the queen spell, reaches all three: (4,0) on column 4, (0,7) on row 7, and (6,9) on a
        // diagonal. At 0.2 s they are still dying, so the level has not cleared.
        play.Do("key B", "wait 0.2");
        Assert.Equal("1", play.Text("lblLevel"));
        Assert.Equal(3, play.Enemies.Count);

        Assert.Contains("sound: SFXStartingLevel", play.Do("wait 2"));
        Assert.Equal("2", play.Text("lblLevel"));
        Assert.Equal(6, play.Enemies.Sum(e => e.eRes.spawnWeight));
        Assert.Equal(2, play.Node("rockHolder").GetChildren().Count);
        Assert.All(play.Enemies, e => Assert.False(e.isDead));
    }
}
