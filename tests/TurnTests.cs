/*
 * Each test starts a game, places enemies around the units at (4,7) and plays a turn with a tile
 * click or a key: Z skips, while X, C, V and B cast. Results are read from the energy label, the
 * enemy list, unit visibility and tint, and printed particle and sound lines.
 */
using System.Linq;
using Godot;
using Xunit;

// The player's turn: moving, switching layers, skipping, spells.
public class TurnTests
{
    [Fact]
    public void MoveStepsTheUnitsAndHitsTheEnemiesNextToBothTiles()
    {
        var play = Play.NewGame();
        // Energy drops from 100 to 85 here, then reads 90 after the move and the enemy turn that
        // follows it.
        play.Do("key X", "wait 2");
        play.Arrange(("melee", 5, 6, 1), ("melee", 3, 6, 1));
        Enemy hit = play.Enemies[0];

        string printed = play.Do("click " + Play.Tile(1, 5, 7), "wait 2");

        // All three units, the hidden one included, step to (5,7) on their own layers.
        Assert.Equal(new[] { 0, 1, 2 }.Select(l => play.TilePosition(l, 5, 7)), new[] { 'A', 'B', 'C' }.Select(c => ((Node2D)play.Unit(c)).Position));
        // Only the enemy at (5,6), next to both (4,7) and (5,7), is hit; the one at (3,6) is next
        // to the old tile only.
        Assert.DoesNotContain(hit, play.Enemies);
        Assert.Equal(2, play.Enemies.Count);
        Assert.Contains("sound: SFXHittingEnemy", printed);
        Assert.Contains("DoEnemyTurn", printed);
        Assert.Equal("90", play.Text("lblValueEnergy"));
    }

    [Fact]
    public void FarOrBlockedTilesDoNothing()
    {
        var play = Play.NewGame().Arrange();
        play.Rock.Setup(play.Screen, 5, 7, 0);

        // The clicks go two columns sideways, onto the rock's column from another layer, and to a
        // different tile on another layer. Each is expected to be refused with its own message,
        // with no enemy turn.
        string printed = play.Do("click " + Play.Tile(1, 6, 7), "wait 1", "click " + Play.Tile(1, 5, 7), "wait 1", "click " + Play.Tile(2, 5, 7), "wait 1");

        Assert.Contains("Moving too far sideways", printed);
        Assert.Contains("trying to enter a tiles that can't be entered", printed);
        Assert.Contains("Trying to move when changing level", printed);
        Assert.DoesNotContain("DoEnemyTurn", printed);
        Assert.Equal(play.TilePosition(1, 4, 7), ((Node2D)play.Unit('B')).Position);
    }

    [Fact]
    public void ClickingTheOwnTileOnAnotherLayerSwitchesTheHead()
    {
        var play = Play.NewGame().Arrange();

        play.Do("click " + Play.Tile(2, 4, 7), "wait 2");

        // The head's layer and the one below it stay shown, so with C as head B stays visible and
        // A is hidden.
        Assert.Equal(new[] { false, true, true }, new[] { 'A', 'B', 'C' }.Select(c => play.Unit(c).Visible));
        Assert.Equal(GameScreen.playerHeadColor, play.Unit('C').Modulate);
        Assert.Equal(GameScreen.playerNonHeadColor, play.Unit('B').Modulate);

        // The layer below layer 0 is layer 2
        play.Do("click " + Play.Tile(0, 4, 7), "wait 2");
        Assert.Equal(new[] { true, false, true }, new[] { 'A', 'B', 'C' }.Select(c => play.Unit(c).Visible));
        Assert.Equal(GameScreen.playerHeadColor, play.Unit('A').Modulate);
    }

    [Fact]
    public void SkipTurnGainsFiveEnergyUpToAHundredAndHandsTheTurnOver()
    {
        var play = Play.NewGame().Arrange();

        // At 100 the skip gains nothing, since energy stops there.
        Assert.Contains("DoEnemyTurn", play.Do("key Z", "wait 2"));
        Assert.Equal("100", play.Text("lblValueEnergy"));
        play.Do("key X", "wait 2");
        // X costs 15.
        Assert.Equal("85", play.Text("lblValueEnergy"));
        Assert.Contains("sound: SFXAbilityStand", play.Do("key Z", "wait 2"));
        Assert.Equal("90", play.Text("lblValueEnergy"));
        play.Do("click GameUI/btnSkip", "wait 2");
        Assert.Equal("95", play.Text("lblValueEnergy"));
    }

    [Fact]
    public void VerticalBlastHitsTheThirdLayerUnderThePlayer()
    {
        // The enemy stands on layer 2 at the player's own column and row.
        var play = Play.NewGame().Arrange(("melee", 4, 7, 2));
        Enemy below = play.Enemies[0];

        string printed = play.Do("key X", "wait 2");

        Assert.Contains(Play.Particles(2, 4, 7), printed);
        Assert.DoesNotContain(below, play.Enemies);
        Assert.Equal("85", play.Text("lblValueEnergy"));
    }

    [Fact]
    public void CrossHitsTheRowAndColumnOnEveryLayer()
    {
        var play = Play.NewGame().Arrange(("melee", 4, 0, 0), ("melee", 8, 7, 2), ("melee", 0, 0, 1));
        Enemy survivor = play.Enemies[2];

        string printed = play.Do("key C", "wait 2");

        Assert.Equal(new[] { survivor }, play.Enemies);
        // Particles reach the row's and column's ends on every layer but skip the player's own
        // tile; the spell costs 55.
        Assert.Contains(Play.Particles(2, 0, 7), printed);
        Assert.Contains(Play.Particles(0, 4, 13), printed);
        Assert.DoesNotContain(Play.Particles(1, 4, 7), printed);
        Assert.Equal("45", play.Text("lblValueEnergy"));
    }

    [Fact]
    public void DiagonalsHitBothDiagonals()
    {
        var play = Play.NewGame().Arrange(("melee", 6, 9, 1), ("melee", 2, 9, 0), ("melee", 4, 0, 2));
        Enemy survivor = play.Enemies[2];

        string printed = play.Do("key V", "wait 2");

        Assert.Equal(new[] { survivor }, play.Enemies);
        // From (4,7) the diagonals run to (0,3) and (8,3). (6,9) and (2,9) lie on them and (4,0)
        // does not; the spell costs 55.
        Assert.Contains(Play.Particles(2, 0, 3), printed);
        Assert.Contains(Play.Particles(2, 8, 3), printed);
        Assert.Equal("45", play.Text("lblValueEnergy"));
    }

    [Fact]
    public void QueenHitsRowColumnAndDiagonalsAndSpellsNeedTheirEnergy()
    {
        var play = Play.NewGame().Arrange(("melee", 4, 0, 0), ("melee", 0, 7, 2), ("melee", 6, 9, 1));
        play.Do("key X", "wait 2");
        // At 85 the queen spell is refused, since it uses all 100.
        Assert.DoesNotContain("SFXAbilitySpell", play.Do("key B", "wait 2"));
        Assert.Equal(3, play.Enemies.Count);

        play = Play.NewGame().Arrange(("melee", 4, 0, 0), ("melee", 0, 7, 2), ("melee", 6, 9, 1));
        play.Do("key B", "wait 0.2");
        Assert.Equal(0, play.Enemies.Count(e => !e.isDead));
        Assert.Equal("0", play.Text("lblValueEnergy"));
        play.Do("wait 2");
        // Energy reads 5 once the level has cleared.
        Assert.Equal("5", play.Text("lblValueEnergy"));
        // With 5 energy none of X, C or V casts.
        Assert.DoesNotContain("SFXAbilitySpell", play.Do("key X", "key C", "key V", "wait 1"));
        Assert.Equal("5", play.Text("lblValueEnergy"));
    }
}
