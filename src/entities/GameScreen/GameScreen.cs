/*
 * Runs a turn-based tactics game on three side-by-side 9x14 grid layers, with a player body that
 * spans two layers, randomly spawned enemies and rocks, and area spells. GenerateField builds the
 * tile and explosion nodes once, then SetupLevel respawns units for each level; play starts only
 * after both that setup and the entry fade have finished. A click, key or button during the
 * player's turn changes game data at once and queues batches of animations in unitTransactions,
 * which _PhysicsProcess plays one batch at a time. One-shot actions at the end of those batches
 * hand control on: they end the player turn, run the enemy turn and then return the turn to the
 * player. While the queue is not empty, clicks and abilities are ignored. Layer occupancy is
 * always read through zLevels, so an entity of height h based on layer z fills the first h layers
 * listed in zLevels[z].
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class GameScreen : GameBase
{
	GameUI gameUI;
	public Random rnd = new Random();

	/// <summary>
	/// Field dimensions in pixels and cells. SetupLevel places the player at the fixed cell (4,7),
	/// which is the middle cell only for this 9x14 size.
	/// </summary>
	int tileSizePx = 64;
	int fieldSpace = 45;
	int gridXSize = 9;
	int gridYSize = 14;

	/// <summary>
	/// Clicks and abilities act only in playingPlayer; in gameOver, _Input accepts only the reset
	/// action.
	/// </summary>
	public enum GameState { loading, playingPlayer, playingEnemy, upgradeChoice, gameOver }
	public GameState currentGameState = GameState.loading;
	
	/// <summary>
	/// When false, CheckForLoss never shows game over, so health can drop below zero.
	/// </summary>
	bool canDie = true;
	
	bool gameIsOver = false;
	bool gameWon = false;
	/// <summary>
	/// TryToStartGame waits for both this flag and the end of the entry fade. loadStartTime is the
	/// microsecond stamp used for the load-time prints.
	/// </summary>
	bool stateIsLoaded = false;
	ulong loadStartTime = 0;

	Node2D fieldHolder = null;
	Node2D enemyHolder = null;
	Node2D rockHolder = null;
	Node2D explosionHolder = null;

	PackedScene fieldTile = null;
	PackedScene explosionTile = null;
	PackedScene enemyUnit = null;
	PackedScene rockEntity = null;

	/// <summary>
	/// Indexed [layer][x, y], with one node per cell of each of the three layers. They are created
	/// once in GenerateField and reused across levels.
	/// </summary>
	GroundTile[][,] groundTiles;
	Explosion[][,] explosionParticles;

	/// <summary>
	/// The hovered cell gets the strong colour on its own layer and the weak colour on the other
	/// two layers at the same x,y.
	/// </summary>
	private Color cHighlightStrong = new Color(1.0f,0.2f,0.3f,1.0f);
	private Color cHighlightWeak = new Color(0.6f,0.4f,0.9f,1.0f);

	/// <summary>
	/// Threat overlay colours that UpdateHighlights draws around a hovered enemy.
	/// </summary>
	private Color cAttackHighlightMelee = new Color(50f/255,78f/255,1.0f,1.0f);
	private Color cAttackHighlightRanged = new Color(255f/255,193f/255,86f/255,1.0f);
	private Color cAttackHighlightBomb = new Color(0,124f/255,33f/255,1.0f);
	private Color cAttackHighlightMagic = new Color(246f/255,89f/255,1.0f,1.0f);

	/// <summary>
	/// zLevels[z] lists the layers, in order, that an entity based on layer z fills: first z, then
	/// z-1 (wrapping to 2), then the remaining layer. For example, height 2 based on layer 0 fills
	/// layers 0 and 2, and height 2 based on layer 1 fills 1 and 0. Collision, attack and highlight
	/// checks all compare layers through this table.
	/// </summary>
	int[][] zLevels = new int[3][]{
		new int[]{0, 2, 1},
		new int[]{1, 0, 2},
		new int[]{2, 1, 0},
	};

	/// <summary>
	/// The player covers two layers at one shared x,y: the head layer and a secondary layer that is
	/// always zLevels[playerHeadLevel][1].
	/// </summary>
	int playerHeadLevel = 2;
	int playerSecondaryLevel = 1;
	int playerXPos;
	int playerYPos;

	public enum SoundEffect {
		MeleeAttack
	}

	/// <summary>
	/// Holds one unit node per layer index. Only the units on the head layer and the secondary
	/// layer are visible.
	/// </summary>
	PlayerUnit[] pUnits;

	/// <summary>
	/// The eight neighbour offsets in clockwise screen order (y grows downward), starting straight
	/// up. CalcFirstAttackDirection returns an index into this table, and CalculateEnemyMovement
	/// rotates forward from that index when a step is blocked.
	/// </summary>
	int[][] movementPriority = new int[][]{
		new int[]{0,-1},
		new int[]{1,-1},
		new int[]{1,0},
		new int[]{1,1},
		new int[]{0,1},
		new int[]{-1,1},
		new int[]{-1,0},
		new int[]{-1,-1},
	};

	/// <summary>
	/// Enemies and rocks used for every collision check. RemoveEnemy takes enemies out of the list,
	/// so an empty list means nothing is left to fight.
	/// </summary>
	List<Enemy> currentEnemies = new List<Enemy>();
	List<Rock> currentRocks = new List<Rock>();

	public enum PlannedMove { RangedAttack, MeleeAttack, ThrowBomb, Moving, Idle, Death, SwitchLayers }

	public enum TypeOfAttack { Bomb, Melee, RangedSingleFloor, RangedMultiFloor}

	int currentGameLevel = 1;

	[Export]
	public EnemyRes[] potentialEnemies;

	/// <summary>
	/// Both are restored to 3 and 100 on a reset after game over. Energy is capped at 100 and pays
	/// for the abilities.
	/// </summary>
	int playerHealth = 3;
	int playerEnergy = 100;

	/// <summary>
	/// A queue of animation batches. Each physics frame only the first inner list runs, with all
	/// its entries advancing together, and the next batch starts only once every entry has
	/// finished. While any batch remains, IsTransactionHappening is true and clicks, abilities and
	/// highlights are held off.
	/// </summary>
	List<List<UnitTransaction>> unitTransactions = new List<List<UnitTransaction>>();

	/// <summary>
	/// The last hovered tile, kept so highlights can be redrawn after animations end.
	/// </summary>
	GroundTile mouseOverTile = null;

	public static Color playerHeadColor = new Color(1f,1f,1f,1f);
	public static Color playerNonHeadColor = new Color(0.45f, 0.45f, 0.45f, 1.0f);

	public override void _Ready(){
		base._Ready();
		// Falls back to three built-in enemy resources only when nothing was assigned to the
		// export.
		potentialEnemies ??= new EnemyRes[]{GD.Load<EnemyRes>("res://entities/enemies/res/enemy_melee.tres"), GD.Load<EnemyRes>("res://entities/enemies/res/enemy_ranged.tres"), GD.Load<EnemyRes>("res://entities/enemies/res/enemy_tall.tres")};

		loadStartTime = Utility.GetTimestampUs();
		GD.Print("Starting game screen, " + loadStartTime);

		fieldTile = GD.Load<PackedScene>("res://entities/ground_tile/ground_tile.tscn");
		enemyUnit = GD.Load<PackedScene>("res://entities/enemies/Enemy.tscn");
		rockEntity = GD.Load<PackedScene>("res://entities/rock/rock.tscn");
		explosionTile = GD.Load<PackedScene>("res://entities/explosion/explosion.tscn");

		gameUI = GetNode<GameUI>("%GameUI");
		fieldHolder = GetNode<Node2D>("%FieldHolder");
		enemyHolder = GetNode<Node2D>("%enemyHolder");
		rockHolder = GetNode<Node2D>("%rockHolder");
		explosionHolder = GetNode<Node2D>("%explosions");
		
		gameUI.Init(this);

		// The fade and SetupState can finish in either order. Both paths call TryToStartGame,
		// which starts play only once this flag is cleared and stateIsLoaded is set.
		waitingForEntryFade = true;
		fader.FadeIn(Fader.FadeType.Diagonal, 700f, () => {
			GD.Print("Game Open Fade over");
			waitingForEntryFade = false;
			TryToStartGame();
		});
		
		SetupState();
	}

	/// <summary>
	/// Pushes health, energy and level to the UI. _PhysicsProcess calls it every frame, and actions
	/// that change these values also call it right away.
	/// </summary>
	private void UpdateUI()
	{
		if(gameUI == null){
			GD.PrintErr("UpdateUI, Game UI is null");
			return;
		}
		gameUI.SetPlayerHealth(playerHealth);
		gameUI.SetEnergy(playerEnergy);
		gameUI.SetLevel(currentGameLevel);
	}

	#region Game State / Flow
	/// <summary>
	/// GenerateField must run before SetPlayerNodes and SetupLevel, because both read tile
	/// positions from groundTiles. The first level is spawned synchronously, before play is allowed
	/// to start.
	/// </summary>
	private void SetupState()
	{
		GenerateField();
		SetPlayerNodes();

		SetupLevel(currentGameLevel);

		stateIsLoaded = true;

		ulong loadEndTime = Utility.GetTimestampUs();
		GD.Print("SetupState, Finished loading state, " + loadEndTime + " | Delta: " + ((loadEndTime - loadStartTime)/1000.0) + " Ms");

		TryToStartGame();
	}

	private void GenerateField()
	{
		groundTiles = new GroundTile[3][,];
		groundTiles[0] = new GroundTile[gridXSize, gridYSize];
		groundTiles[1] = new GroundTile[gridXSize, gridYSize];
		groundTiles[2] = new GroundTile[gridXSize, gridYSize];

		explosionParticles = new Explosion[3][,];
		explosionParticles[0] = new Explosion[gridXSize, gridYSize];
		explosionParticles[1] = new Explosion[gridXSize, gridYSize];
		explosionParticles[2] = new Explosion[gridXSize, gridYSize];

		// With 64 px tiles and 9 columns, a layer is 576 px wide (half is 288). Layers therefore
		// start at x centres -877, -256 and 365, so layer 1 is centred on 0 and neighbouring
		// layers are separated by a 45 px gap between tile edges. Adding half a tile (32) places
		// each node at its cell's centre; rows run from -416 to 416.
		int totalGroundSizeWithPaddingW = gridXSize*tileSizePx;
		int halfGridSizePx = totalGroundSizeWithPaddingW/2;
		int totalGroundSizeWithPaddingH = gridYSize*tileSizePx;

		int initialLevelXAdvanceH = tileSizePx/2;

		int[]levelsXStart = new int[3]{-(totalGroundSizeWithPaddingW+halfGridSizePx+fieldSpace)+initialLevelXAdvanceH, -halfGridSizePx+initialLevelXAdvanceH, halfGridSizePx+fieldSpace+initialLevelXAdvanceH};
		int levelsYStart = -(totalGroundSizeWithPaddingH/2)+tileSizePx/2;

		for(var l = 0; l < 3; l++)
		{
			for(var x = 0; x < gridXSize; x++)
			{
				for(var y = 0; y < gridYSize; y++)
				{
					// Every cell gets a ground tile and an explosion node at the same position.
					// Setup gives each tile its own x, y and layer so click and hover callbacks
					// can report them.
					GroundTile newTile = fieldTile.Instantiate() as GroundTile;
					newTile.Setup(x, y, l, this);
					groundTiles[l][x, y] = newTile;
					fieldHolder.AddChild(newTile);
					newTile.Position = new Vector2(levelsXStart[l]+tileSizePx*x, levelsYStart+tileSizePx*y);

					Explosion newExplosion = explosionTile.Instantiate() as Explosion;
					newExplosion.Setup(this);
					explosionParticles[l][x,y] = newExplosion;
					explosionHolder.AddChild(newExplosion);
					newExplosion.Position = new Vector2(levelsXStart[l]+tileSizePx*x, levelsYStart+tileSizePx*y);
				}
			}
		}
	}
		
	/// <summary>
	/// Binds units A, B and C to layers 0, 1 and 2 and puts them on the middle cell, which is (4,7)
	/// by integer division of 9 and 14.
	/// </summary>
	private void SetPlayerNodes(){
		pUnits = new PlayerUnit[3];
		pUnits[0] = GetNode<PlayerUnit>("%PlayerUnit_A");
		pUnits[1] = GetNode<PlayerUnit>("%PlayerUnit_B");
		pUnits[2] = GetNode<PlayerUnit>("%PlayerUnit_C");

		int middleX = gridXSize/2;
		int middleY = gridYSize/2;
	
		pUnits[0].Position = groundTiles[0][middleX, middleY].Position;
		pUnits[1].Position = groundTiles[1][middleX, middleY].Position;
		pUnits[2].Position = groundTiles[2][middleX, middleY].Position;
	}

	#endregion

	#region Spawns
	/// <summary>
	/// Spawns spawnDifficulty rocks, each on a random layer and a random cell. Coordinates are
	/// redrawn until isTileFree accepts them, and that check includes the no-spawn zone around the
	/// player.
	/// </summary>
	private void SpawnRocks(int spawnDifficulty)
	{
		for(var i = spawnDifficulty; i > 0; i--){
			int xPos = -1;
			int yPos = -1;
			int zPos = -1;
			
			do {
				GD.Print("SpawnRocks, trying coords");
				xPos = rnd.Next(gridXSize);
				yPos = rnd.Next(gridYSize);
				zPos = rnd.Next(3);
			} while(!isTileFree(xPos, yPos, zPos, 1));

			Rock newRock = rockEntity.Instantiate() as Rock;
			rockHolder.AddChild(newRock);
			currentRocks.Add(newRock);
			GroundTile t = groundTiles[zPos][xPos,yPos];
			newRock.Position = t.Position;
			newRock.Setup(this, xPos, yPos, zPos);
		}
	}

	/// <summary>
	/// For each layer separately, spends a budget equal to spawnDifficulty on randomly drawn enemy
	/// types, redrawing until a type's spawnWeight fits the remaining budget. For example, with a
	/// budget of 3, a weight-2 draw leaves 1; after that only types of weight 1 or less are
	/// accepted, and the loop stops at 0. Each enemy goes on a random cell of that layer where
	/// every layer its spawnHeight covers is free.
	/// </summary>
	private void SpawnEnemies(int spawnDifficulty)
	{
		for(var layerIdx = 0; layerIdx < 3; layerIdx++){
			int currentLevelDifficultyForEnemy = spawnDifficulty;
			while(currentLevelDifficultyForEnemy > 0){
				EnemyRes newRes;
				do{
					newRes = potentialEnemies[rnd.Next(potentialEnemies.Length)];
				} while(newRes.spawnWeight > currentLevelDifficultyForEnemy);
				currentLevelDifficultyForEnemy -= newRes.spawnWeight;

				Enemy newEnemy = enemyUnit.Instantiate() as Enemy;
				enemyHolder.AddChild(newEnemy);

				int xPos;
				int yPos;
				do {
					GD.Print("SpawnEnemies, trying coords");
					xPos = rnd.Next(gridXSize);
					yPos = rnd.Next(gridYSize);
				} while(!isTileFree(xPos, yPos, layerIdx, newRes.spawnHeight));
				GroundTile t = groundTiles[layerIdx][xPos,yPos];
				newEnemy.Position = t.Position;
				// Taller enemies also receive the tiles of the extra layers they cover, taken from
				// zLevels in the same order isTileFree uses.
				if(newRes.spawnHeight == 1){
					newEnemy.Setup(this, newRes, t.gameTileXPos, t.gameTileYPos, t.gameTileZPos, null, null);
				} else if(newRes.spawnHeight == 2){
					newEnemy.Setup(this, newRes, t.gameTileXPos, t.gameTileYPos, t.gameTileZPos, 
						groundTiles[zLevels[layerIdx][1]][xPos,yPos],null);
				} else if(newRes.spawnHeight == 3){
					newEnemy.Setup(this, newRes, t.gameTileXPos, t.gameTileYPos, t.gameTileZPos, 
						groundTiles[zLevels[layerIdx][1]][xPos,yPos],
						groundTiles[zLevels[layerIdx][2]][xPos,yPos]);
				} else {
					GD.PrintErr("SpawnEnemies, wtf mate");
				}
				currentEnemies.Add(newEnemy);
			}
		}
	}
	
	/// <summary>
	/// Reports whether an entity of the given height based on layer pZ could stand at (pX,pY). A
	/// cell off the grid is never free, and any shared layer with an enemy, a rock or (when
	/// checkPlayerPos is set) the player's two layers blocks it. With checkEnemyFutureMove, enemies
	/// already planned to move are tested at their fPos target instead of their current cell. This
	/// lets movers step into cells being vacated but stops two movers from claiming the same
	/// target.
	/// </summary>
	private bool isTileFree(int pX, int pY, int pZ, int height, bool checkPlayerRadius = true, bool checkEnemyFutureMove = false, bool checkPlayerPos = true)
	{
		if(pX < 0 || pY < 0 || pX >= gridXSize || pY >= gridYSize){
			return false;
		}
		foreach(Enemy cE in currentEnemies){
			if(!checkEnemyFutureMove || cE.plannedAction != PlannedMove.Moving){
				if(cE.posX == pX && cE.posY == pY){
					// Compares each layer the candidate covers with each layer the enemy covers.
					for(var searchHeight = 0; searchHeight < 3; searchHeight++){
						if(height < searchHeight+1){
							break;
						}
						for(var cEHeight = 0; cEHeight < 3; cEHeight++){
							if(cE.height < cEHeight+1){
								break;
							}
							if(zLevels[pZ][searchHeight] == zLevels[cE.posZ][cEHeight]){
								return false;
							}
						}
					}
				}
			}
		}
		if(checkEnemyFutureMove){
			foreach(Enemy cE in currentEnemies){
				if(cE.plannedAction == PlannedMove.Moving){
					if(cE.fPosX == pX && cE.fPosY == pY){
						for(var searchHeight = 0; searchHeight < 3; searchHeight++){
							if(height < searchHeight+1){
								break;
							}
							for(var cEHeight = 0; cEHeight < 3; cEHeight++){
								if(cE.height < cEHeight+1){
									break;
								}
								if(zLevels[pZ][searchHeight] == zLevels[cE.fPosZ][cEHeight]){
									return false;
								}
							}
						}
					}
				}
			}
		}
		// Rocks are height 1, so only their base layer, zLevels[cR.posZ][0], is compared.
		foreach(Rock cR in currentRocks){
			// If on the same height, cant move in
			if(cR.posX == pX && cR.posY == pY){
				for(var searchHeight = 0; searchHeight < 3; searchHeight++){
					if(height < searchHeight+1){
						break;
					}
					if(zLevels[pZ][searchHeight] == zLevels[cR.posZ][0]){
						return false;
					}
				}
			}
		}

		// Player collision
		if(checkPlayerPos && pX == playerXPos && pY == playerYPos){
			// The player covers two layers, so only the first two entries of
			// zLevels[playerHeadLevel] are checked.
			for(var searchHeight = 0; searchHeight < height; searchHeight++){
				for(var playerHeadIdx = 0; playerHeadIdx < 2; playerHeadIdx++){
					if(zLevels[pZ][searchHeight] == zLevels[playerHeadLevel][playerHeadIdx]){
						return false;
					}
				}
			}
		}
		// No rocks/enemies within a radii of the player
		if(checkPlayerRadius){
			// Example: with the player at (4,7), the cell (6,9) gives 2+2=4 and is rejected, while
			// (7,9) gives 5 and is allowed.
			int playerSpawnLeeway = Math.Abs(pX-playerXPos)+Math.Abs(pY-playerYPos);
			if(playerSpawnLeeway <= 4){
				GD.Print("isSpawnFree, too close to player, " + playerSpawnLeeway);
				return false;
			}
		}
		return true;	
	}

	#endregion

	private void TryToStartGame()
	{
		if(!stateIsLoaded || waitingForEntryFade){
			GD.Print("TryToStartGame, can't start, still fading or loading state. [" + stateIsLoaded + "][" + !waitingForEntryFade + "]");
			return;
		}
		ulong endTime = Utility.GetTimestampUs();
		GD.Print("TryToStartGame, Starting game, " + endTime + " | Delta: " + ((endTime - loadStartTime)/1000.0) + " Ms");
		currentGameState = GameState.playingPlayer;
	}

	/// <summary>
	/// Shows only the units on the head and secondary layers and tints the head unit differently
	/// from the others. keepAlpha preserves each unit's current alpha, so this can run between the
	/// fade-out and fade-in of a layer switch without popping units back to full opacity.
	/// </summary>
	private void UpdateHeadUnitVisuals(bool keepAlpha = false)
	{
		for(var i = 0; i < pUnits.Length; i++)
		{
			if(i == playerHeadLevel || i == playerSecondaryLevel){
				pUnits[i].Visible = true;
			} else {
				pUnits[i].Visible = false;
			}

			if(playerHeadLevel == i){
				if(!keepAlpha){
					pUnits[i].Modulate = playerHeadColor;
				} else {
					pUnits[i].Modulate = new Color(playerHeadColor.R, playerHeadColor.G, playerHeadColor.B, pUnits[i].Modulate.A);
				}
			} else {
				if(!keepAlpha){
					pUnits[i].Modulate = playerNonHeadColor;
				} else {
					pUnits[i].Modulate = new Color(playerNonHeadColor.R, playerNonHeadColor.G, playerNonHeadColor.B, pUnits[i].Modulate.A);
				}
			}
		}
	}

	/// <summary>
	/// Resets per-level state: it drops pending animations, returns the player to (4,7) with the
	/// head on layer 1 and the secondary on layer 0, and removes all rocks and enemies. Enemies
	/// spawn before rocks so that rock placement avoids them through isTileFree, and the level
	/// number is the budget for both. Health, energy and the level number itself are not reset
	/// here.
	/// </summary>
	private void SetupLevel(int currentLevelDifficulty)
	{
		unitTransactions.Clear();
		UpdateHighlights(null, true);

		playerHeadLevel = 1;
		playerSecondaryLevel = 0;
		playerXPos = 4;
		playerYPos = 7;
		
		pUnits[0].Visible = true;
		pUnits[1].Visible = true;
		pUnits[2].Visible = false;

		for(var i = 0; i < pUnits.Length; i++){
			pUnits[i].Position = groundTiles[i][playerXPos, playerYPos].Position;
		}
		UpdateHeadUnitVisuals();

		// Children are detached before QueueFree so the holders are empty straight away rather
		// than at the end of the frame.
		var rocks = rockHolder.GetChildren();
		for(var i = 0; i < rocks.Count; i++){
			rockHolder.RemoveChild(rocks[i]);
			rocks[i].QueueFree();
		}
		currentRocks.Clear();

		var enemies = enemyHolder.GetChildren();
		for(var i = 0; i < enemies.Count; i++){
			enemyHolder.RemoveChild(enemies[i]);
			enemies[i].QueueFree();
		}
		currentEnemies.Clear();

		SpawnEnemies(currentLevelDifficulty);
		SpawnRocks(currentLevelDifficulty);
		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXStartingLevel", new Godot.Collections.Dictionary<string, string>(){});
		UpdateUI();
	}
	
    /// <summary>
    /// Input is ignored during fades and before loading finishes. Reset works only in gameOver and
    /// rebuilds level 1 with full energy and 3 health. The menu action starts the exit fade and
    /// leaves for the menu in its callback. Each ability method checks the turn and the animation
    /// queue itself.
    /// </summary>
    public override void _Input(InputEvent inputEvent) {
        base._Input(inputEvent);

		if(waitingForEntryFade || waitingForExitFade || !stateIsLoaded){
			return;
		}

		if(Input.IsActionJustPressed(GlobalState._InputReset) && currentGameState == GameState.gameOver){
			currentGameState = GameState.loading;
			gameUI.HideGameOver();
			currentGameLevel = 1;
			playerEnergy = 100;
			playerHealth = 3;
			SetupLevel(currentGameLevel);
			currentGameState = GameState.playingPlayer;
			return;
		} else if(Input.IsActionJustPressed(GlobalState._InputOpenMenu)){
			waitingForExitFade = true;
			fader.FadeOut(Fader.FadeType.Vertical, 1.0f, () => {
				GD.Print("Game Exit Fade");
				sb.EmitSignal(SignalBusBase.snPlayAudio, AudioMasterBase.AE_UI_OPEN_WINDOW, new Godot.Collections.Dictionary<string, string>(){});
				gs.GoToMenu();
			});
		}

		if(currentGameState == GameState.playingPlayer){
			if(Input.IsActionJustPressed("ability_z")){
				AbilitySkipTurn();
			}
			if(Input.IsActionJustPressed("ability_x")){
				AbilityCastVertSpell();
			} 
			if(Input.IsActionJustPressed("ability_c")){
				AbilityCastCross();
			} 
			if(Input.IsActionJustPressed("ability_v")){
				AbilityCastDiagonals();
			} 
			if(Input.IsActionJustPressed("ability_b")){
				AbilityCastQueen();
			} 
		}
	}

	/// <summary>
	/// Ends the player turn straight away. Unlike AbilitySkipTurn, it plays no sound and does not
	/// check IsTransactionHappening.
	/// </summary>
	public void buttonPressIgnoreTurn()
	{
		if(currentGameState == GameState.playingPlayer){
			EndPlayerTurn();
		}
	}

	public override void _Process(double delta)
	{
		base._Process(delta);
	}

	public override void _PhysicsProcess(double delta)
    {
		base._PhysicsProcess(delta);

		// Debug text showing the state, the enemy count and the number of queued batches.
		gameUI.SetGameState(currentGameState +" | " + currentEnemies.Count + " | " + unitTransactions.Count);
		if(!gameIsOver){
			if(IsTransactionHappening())
				ProcessTransactions(delta);
			
			UpdateUI();
		}

		// Advances the level once the enemy list is empty and the turn is back with the player.
		// The end-turn action in ReactToLeftClickTile checks the same condition directly.
		if(currentGameState == GameScreen.GameState.playingPlayer && currentEnemies.Count == 0 && CheckIfLevelClear()){
			GoToNextLevel();
		}
    }

	/// <summary>
	/// Advances each entry of the front batch by delta, walking backwards so RemoveAt does not skip
	/// entries. One-shot actions finish in a single call. When the queue empties, visuals and hover
	/// highlights are refreshed, because UpdateHighlights returns early while animations run.
	/// </summary>
	private void ProcessTransactions(double delta)
	{
		if(unitTransactions.Count == 0){
			return;
		}
		var currentTransaction = unitTransactions[0];
		
		for(var i = currentTransaction.Count-1; i >= 0; i--){
			currentTransaction[i].Process(delta);
			
			if(!currentTransaction[i].IsActive()){
				currentTransaction.RemoveAt(i);
			}
		}
		if(currentTransaction.Count == 0){
			unitTransactions.Remove(currentTransaction);			
		}

		if(unitTransactions.Count == 0){
			UpdateHeadUnitVisuals();
			UpdateHighlights(null, true);
		}
	}

	#region Player Input
	/// <summary>
	/// Treats a click either as a sideways step (same layer as the head, at most one cell away in x
	/// and in y) or as a layer switch (a different layer at the same x,y). Anything else is
	/// ignored, as is a target whose two covered layers are not free, or the player's current cell.
	/// Player coordinates change immediately, then batches are queued for the move, any attacks,
	/// and a final action.
	/// </summary>
	public void ReactToLeftClickTile(int posX, int posY, int posZ, GroundTile tile){
		if(IsTransactionHappening()) {
			return;
		}

		if(currentGameState != GameState.playingPlayer){
			GD.Print("Trying to do player action while it is not the players turn");
			return;
		}
		GD.Print("Move action, " + playerXPos +" "+ playerYPos +" "+ playerHeadLevel + " "+ playerSecondaryLevel +" | "+ posX +" "+ posY+" "+ posZ);
		if(playerHeadLevel != posZ){
			if(posX != playerXPos || posY != playerYPos){
				GD.Print("Trying to move when changing level, ignoring");
				return;
			}
		} else if(Math.Abs(posX - playerXPos) > 1 || Math.Abs(posY - playerYPos) > 1){
			GD.Print("Moving too far sideways");
			return;
		}
		if(!CanEnterField(posX, posY, posZ)){
			GD.Print("ReactToLeftClickTile, trying to enter a tiles that can't be entered, " + posX + ", " + posY + ", " + posZ);
			return;
		}

		if(posX == playerXPos && posY == playerYPos && playerHeadLevel == posZ){
			GD.Print("ReactToLeftClickTile, trying to enter the tile where we already are standing " + posX + ", " + posY + ", " + posZ);
			return;
		}
		List<Enemy> enemiesToBeAttacked = new List<Enemy>();

		// Moving
		if(playerHeadLevel == posZ){
			// Get enemies around before and after, only attack intersection to prevent double hits
			var enemiesOld = enemiesAroundThisPoint(playerXPos, playerYPos, playerHeadLevel, 2);
			var enemiesNew = enemiesAroundThisPoint(posX, posY, playerHeadLevel, 2);
			foreach(Enemy en in enemiesNew){
				if(enemiesOld.Contains(en)){
					enemiesToBeAttacked.Add(en);
				}
			}
			playerXPos = posX;
			playerYPos = posY;

			var actions = new List<UnitTransaction>();
			for(var i = 0; i < pUnits.Length; i++){
				actions.Add(new UnitTransaction(pUnits[i], groundTiles[i][posX,posY].Position, 0.4f));
			}
			unitTransactions.Add(actions);
		} else {
			// For a layer switch x,y stay put and only the covered layers change. Going from head
			// 1 (layers 1,0) to head 2 (layers 2,1), enemies found in both lists, such as adjacent
			// ones covering layer 1, are hit.
			var enemiesOld = enemiesAroundThisPoint(playerXPos, playerYPos, playerHeadLevel, 2);
			var enemiesNew = enemiesAroundThisPoint(playerXPos, playerYPos, posZ, 2);
			foreach(Enemy en in enemiesNew){
				if(enemiesOld.Contains(en)){
					enemiesToBeAttacked.Add(en);
				}
			}
			playerHeadLevel = posZ;
			// Head minus one, wrapping to 2, which matches zLevels[head][1].
			playerSecondaryLevel = playerHeadLevel - 1;
			if(playerSecondaryLevel == -1){
				playerSecondaryLevel = 2;
			}

			// Three batches: every unit fades to transparent in 0.25 s, a one-shot action swaps
			// which units are visible while keeping alpha at 0, then every unit fades back in over
			// 0.25 s.
			var actions = new List<UnitTransaction>();
			for(var i = 0; i < pUnits.Length; i++){
				actions.Add(new UnitTransaction(pUnits[i], 0.25f, (Node2D node, double transitionLevel) => {
					var currentModulate = node.Modulate;
					node.Modulate = new Color(currentModulate.R, currentModulate.G, currentModulate.B, (float)(1.0-transitionLevel));
				}));
			}
			unitTransactions.Add(actions);
			actions = new List<UnitTransaction>();
			actions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
				UpdateHeadUnitVisuals(true);
			}));
			unitTransactions.Add(actions);
			actions = new List<UnitTransaction>();
			for(var i = 0; i < pUnits.Length; i++){
				actions.Add(new UnitTransaction(pUnits[i], 0.25f, (Node2D node, double transitionLevel) => {
					var currentModulate = node.Modulate;
					node.Modulate = new Color(currentModulate.R, currentModulate.G, currentModulate.B, (float)transitionLevel);
				}));
			}
			unitTransactions.Add(actions);
		}

		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXMovingPlayer", new Godot.Collections.Dictionary<string, string>(){});
		// Add attack transaction
		if(enemiesToBeAttacked.Count > 0){
			// Each attacked enemy gets its own three batches: every unit lunges halfway toward the
			// enemy's cell on its own layer in 0.2 s, a one-shot action kills the enemy, then the
			// units return. Positions use the already updated playerXPos/YPos, which is where the
			// move batch leaves the units.
			foreach(Enemy enemy in enemiesToBeAttacked){
				Vector2[] startPos = new Vector2[3];
				Vector2[] endPos = new Vector2[3];
				var actions = new List<UnitTransaction>();
				for(var i = 0; i < pUnits.Length; i++){
					startPos[i] = groundTiles[i][playerXPos, playerYPos].Position;
					Vector2 dir = groundTiles[i][enemy.posX, enemy.posY].Position-startPos[i];
					endPos[i] = startPos[i]+dir/2;
					actions.Add(new UnitTransaction(pUnits[i], startPos[i], endPos[i], 0.2f));
				}
				unitTransactions.Add(actions);

				actions = new List<UnitTransaction>();
					actions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
						sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXHittingEnemy", new Godot.Collections.Dictionary<string, string>(){});
						AttackEnemy(enemy);
					}));
				unitTransactions.Add(actions);

				actions = new List<UnitTransaction>();
				for(var i = 0; i < pUnits.Length; i++){
					actions.Add(new UnitTransaction(pUnits[i], endPos[i], startPos[i], 0.2f));
				}
				unitTransactions.Add(actions);
			}
		}
		// Queued last, so it runs after every move and attack animation. If the last enemy was
		// hit, play moves to the next level instead of giving the enemies a turn.
		var endTurnActions = new List<UnitTransaction>();
		endTurnActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {

			if(CheckIfLevelClear()){
				GoToNextLevel();
			} else {
				EndPlayerTurn();
			}
		}));
		unitTransactions.Add(endTurnActions);
	}

	/// <summary>
	/// Regains 5 energy capped at 100 (98 becomes 100), then hands over to DoEnemyTurn, which
	/// switches the state to playingEnemy.
	/// </summary>
	private void EndPlayerTurn()
	{
		playerEnergy = Math.Min(playerEnergy + 5, 100);
		UpdateUI();
		DoEnemyTurn();
	}

	public void AbilitySkipTurn()
	{
		if(IsTransactionHappening() || currentGameState != GameState.playingPlayer)
		{
			return;
		}

		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXAbilityStand", new Godot.Collections.Dictionary<string, string>(){});
		EndPlayerTurn();
	}

	/// <summary>
	/// For 60 energy, kills enemies of any base layer along the player's whole row and column and
	/// fires explosions there, except on the player's own cell in the two layers the player covers.
	/// Enemies are matched by their base layer posZ only. It then queues a 0.4 s pause (pUnits[0]
	/// moved to where it already is) followed by an end-turn action.
	/// </summary>
	public void AbilityCastCross()
	{
		if(IsTransactionHappening() || currentGameState != GameState.playingPlayer) {
			return;
		}
		if(playerEnergy < 60){
			return;
		}
		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXAbilitySpell", new Godot.Collections.Dictionary<string, string>(){});
		playerEnergy -= 60;
		UpdateUI();

		// Horizontal stuff
		for(var i = -gridXSize; i < gridXSize; i++){
			int idx = playerXPos+i;
			if(idx < 0 || idx >= gridXSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx && enemy.posY == playerYPos){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && idx == playerXPos){
					// We are here
					continue;
				}
				explosionParticles[t][idx,playerYPos].Explode();
			}
		}
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx = playerYPos+i;
			if(idx < 0 || idx >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == playerXPos && enemy.posY == idx){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && idx == playerYPos){
					// We are here
					continue;
				}
				explosionParticles[t][playerXPos, idx].Explode();
			}
		}
		var summonDelay = new List<UnitTransaction>();
		summonDelay.Add(new UnitTransaction(pUnits[0], pUnits[0].Position, pUnits[0].Position, 0.4f));
		unitTransactions.Add(summonDelay);
		var endTurnActions = new List<UnitTransaction>();
		endTurnActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
			EndPlayerTurn();
		}));
		unitTransactions.Add(endTurnActions);
	}

	/// <summary>
	/// Same as the cross, but along both diagonals through the player. Example from (4,7): (x+i,
	/// y+i) runs from (0,3) to (8,11), and (x+i, y-i) runs from (0,11) to (8,3).
	/// </summary>
	public void AbilityCastDiagonals()
	{
		if(IsTransactionHappening() || currentGameState != GameState.playingPlayer) {
			return;
		}
		if(playerEnergy < 60){
			return;
		}
		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXAbilitySpell", new Godot.Collections.Dictionary<string, string>(){});
		playerEnergy -= 60;
		UpdateUI();

		
		// Offsets span the larger dimension, -gridYSize to gridYSize-1, so every diagonal cell is
		// reached before bounds filtering.
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx1 = playerXPos+i;
			int idx2 = playerYPos+i;
			if(idx1 < 0 || idx1 >= gridXSize || idx2 < 0 || idx2 >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx1 && enemy.posY == idx2){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && (idx1 == playerXPos && idx2 == playerYPos)){
					// We are here
					continue;
				}
				explosionParticles[t][idx1,idx2].Explode();
			}
		}
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx1 = playerXPos+i;
			int idx2 = playerYPos-i;
			if(idx1 < 0 || idx1 >= gridXSize || idx2 < 0 || idx2 >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx1 && enemy.posY == idx2){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && (idx1 == playerXPos && idx2 == playerYPos)){
					// We are here
					continue;
				}
				explosionParticles[t][idx1, idx2].Explode();
			}
		}
		
		var summonDelay = new List<UnitTransaction>();
		summonDelay.Add(new UnitTransaction(pUnits[0], pUnits[0].Position, pUnits[0].Position, 0.4f));
		unitTransactions.Add(summonDelay);
		var endTurnActions = new List<UnitTransaction>();
		endTurnActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
			EndPlayerTurn();
		}));
		unitTransactions.Add(endTurnActions);
	}

	/// <summary>
	/// For the full 100 energy, combines the row and column of the cross with both diagonals.
	/// </summary>
	public void AbilityCastQueen()
	{
		if(IsTransactionHappening() || currentGameState != GameState.playingPlayer) {
			return;
		}
		if(playerEnergy < 100){
			return;
		}
		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXAbilitySpell", new Godot.Collections.Dictionary<string, string>(){});
		playerEnergy -= 100;
		UpdateUI();

		// Horizontal stuff
		for(var i = -gridXSize; i < gridXSize; i++){
			int idx = playerXPos+i;
			if(idx < 0 || idx >= gridXSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx && enemy.posY == playerYPos){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && idx == playerXPos){
					// We are here
					continue;
				}
				explosionParticles[t][idx,playerYPos].Explode();
			}
		}
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx = playerYPos+i;
			if(idx < 0 || idx >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == playerXPos && enemy.posY == idx){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && idx == playerYPos){
					// We are here
					continue;
				}
				explosionParticles[t][playerXPos, idx].Explode();
			}
		}
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx1 = playerXPos+i;
			int idx2 = playerYPos+i;
			if(idx1 < 0 || idx1 >= gridXSize || idx2 < 0 || idx2 >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx1 && enemy.posY == idx2){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && (idx1 == playerXPos && idx2 == playerYPos)){
					// We are here
					continue;
				}
				explosionParticles[t][idx1, idx2].Explode();
			}
		}
		for(var i = -gridYSize; i < gridYSize; i++){
			int idx1 = playerXPos+i;
			int idx2 = playerYPos-i;
			if(idx1 < 0 || idx1 >= gridXSize || idx2 < 0 || idx2 >= gridYSize){
				continue;
			}
			for(int t = 0; t < 3; t++){
				foreach(Enemy enemy in currentEnemies){
					if(enemy.posZ == t && enemy.posX == idx1 && enemy.posY == idx2){
						enemy.Die();
					}
				}
				if((t == playerHeadLevel || t == playerSecondaryLevel) && (idx1 == playerXPos && idx2 == playerYPos)){
					// We are here
					continue;
				}
				explosionParticles[t][idx1, idx2].Explode();
			}
		}
		
		var summonDelay = new List<UnitTransaction>();
		summonDelay.Add(new UnitTransaction(pUnits[0], pUnits[0].Position, pUnits[0].Position, 0.4f));
		unitTransactions.Add(summonDelay);
		var endTurnActions = new List<UnitTransaction>();
		endTurnActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
			EndPlayerTurn();
		}));
		unitTransactions.Add(endTurnActions);
	}

	/// <summary>
	/// For 20 energy, strikes only the player's own x,y on the one layer the player does not cover,
	/// zLevels[playerHeadLevel][2]. With head 1 (layers 1 and 0) that is layer 2. Only the first
	/// enemy based on that layer at that cell is attacked.
	/// </summary>
	public void AbilityCastVertSpell()
	{
		if(IsTransactionHappening() || currentGameState != GameState.playingPlayer) {
			return;
		}
		if(playerEnergy < 20){
			return;
		}
		sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXAbilitySpell", new Godot.Collections.Dictionary<string, string>(){});
		playerEnergy -= 20;
		UpdateUI();

		int posZ = zLevels[playerHeadLevel][2];
		Enemy toAttack = null;
		foreach(Enemy enemy in currentEnemies){
			if(enemy.posZ == posZ && enemy.posX == playerXPos && enemy.posY == playerYPos){
				toAttack = enemy;
				break;
			}
		}
		explosionParticles[posZ][playerXPos,playerYPos].Explode();
		if(toAttack != null){
			AttackEnemy(toAttack);
		}
		var summonDelay = new List<UnitTransaction>();
		summonDelay.Add(new UnitTransaction(pUnits[0], pUnits[0].Position, pUnits[0].Position, 0.4f));
		unitTransactions.Add(summonDelay);
		var endTurnActions = new List<UnitTransaction>();
		endTurnActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
			EndPlayerTurn();
		}));
		unitTransactions.Add(endTurnActions);
	}

	private void AttackEnemy(Enemy enemy)
	{
		GD.Print("AttackEnemy, " + enemy);
		enemy.Die();
	}
	#endregion

	#region Enemy Turn
	/// <summary>
	/// Takes the enemy out of the scene and out of currentEnemies through RemoveEnemy.
	/// </summary>
	public void EnemyHasDied(Enemy enemy)
	{
		GD.Print("EnemyHasDied, " + enemy);
		RemoveEnemy(enemy);
	}

	/// <summary>
	/// Returns the living enemies in the eight cells around (pX,pY), not the cell itself, that
	/// cover at least one of the first `height` layers of zLevels[pZ]. Each enemy is added at most
	/// once.
	/// </summary>
	private List<Enemy> enemiesAroundThisPoint(int pX, int pY, int pZ, int height)
	{
		List<Enemy> toReturn = new List<Enemy>();
		foreach(Enemy en in currentEnemies){
			if(en.isDead){
				continue;
			}
			bool enemyAdded = false;
			int deltaX = Math.Abs(pX - en.posX);
			int deltaY = Math.Abs(pY - en.posY);
			for(var entityHeight = 0; entityHeight < en.height && !enemyAdded; entityHeight++){
				for(var searchZ = 0; searchZ < height && !enemyAdded; searchZ++){
					if(zLevels[en.posZ][entityHeight] == zLevels[pZ][searchZ]){
						if((deltaX == 1 && deltaY == 1) || (deltaX + deltaY == 1)){
							toReturn.Add(en);
							enemyAdded = true;
							break;
						}
					}
				}
			}
		}
		return toReturn;
	}

	/// <summary>
	/// The new level number becomes the spawn budget in SetupLevel, so level 2 spawns enemies worth
	/// 2 on each layer plus 2 rocks.
	/// </summary>
	private void GoToNextLevel()
	{
		currentGameState = GameState.loading;

		currentGameLevel++;
		SetupLevel(currentGameLevel);
		currentGameState = GameState.playingPlayer;
	}

	/// <summary>
	/// Plans every enemy's action, then queues the turn in this order: an empty one-shot action, a
	/// 0.4 s pause if any ranged attack fired, melee lunges, melee damage, melee returns, moves,
	/// and a final action that clears the plans and gives the turn back. Ranged damage and new
	/// enemy positions are applied to data right away; only melee damage waits for its animation.
	/// </summary>
	private void DoEnemyTurn()
	{
		GD.Print("DoEnemyTurn, Starting to calculate enemy turn");
		currentGameState = GameState.playingEnemy;
		CalculateEnemyMovement();

		var actions = new List<UnitTransaction>();
		var meleeDamageActions = new List<UnitTransaction>();
		var meleeReturnActions = new List<UnitTransaction>();

		actions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
		}));
		unitTransactions.Add(actions);

		var rangedAttackCount = 0;
		foreach(Enemy cE in currentEnemies){
			if(cE.isDead){
				continue;
			}
			// A ranged plan exists only when the enemy is in line with the player at a non-zero
			// distance, so maxDelta is at least 1. Example: from (1,1) to (4,4), maxDelta is 3 and
			// the step is (1,1). Explosions cover every cell from the first step up to the
			// player's cell, on the layer chosen in fPosZ.
			if(cE.plannedAction == PlannedMove.RangedAttack){		
				int deltaX = Math.Abs(playerXPos - cE.posX);
				int deltaY = Math.Abs(playerYPos - cE.posY);
				int maxDelta = Math.Max(deltaX, deltaY);
				int dirX = (playerXPos - cE.posX)/maxDelta; // Will be -1, 1 or 0
    			int dirY = (playerYPos - cE.posY)/maxDelta; // Will be -1, 1 or 0

				for(int step = 1; step <= maxDelta; step++){
					int nextX = cE.posX + step * dirX;
					int nextY = cE.posY + step * dirY;

					explosionParticles[cE.fPosZ][nextX,nextY].Explode();
				}
				rangedAttackCount += 1;
			}
		}
		if(rangedAttackCount > 0){
			sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXHittingPlayer", new Godot.Collections.Dictionary<string, string>(){});
			// All ranged hits land at once, costing one health point per attacker.
			PlayerTakeDamage(rangedAttackCount);
			actions = new List<UnitTransaction>();
			actions.Add(new UnitTransaction(pUnits[0], pUnits[0].Position, pUnits[0].Position, 0.4f));
			unitTransactions.Add(actions);
		}

		// Melee Attacks
		actions = new List<UnitTransaction>();
		foreach(Enemy cE in currentEnemies){
			if(cE.isDead){
				continue;
			}
			// Melee lunges go halfway toward the player's cell on the enemy's own base layer and
			// come back, taking 0.2 s each way.
			if(cE.plannedAction == PlannedMove.MeleeAttack){
				Vector2 dir = groundTiles[cE.posZ][playerXPos, playerYPos].Position-cE.Position;
				Vector2 endPos = cE.Position+dir/2;
				actions.Add(new UnitTransaction(cE, cE.Position, endPos, 0.2f));
				meleeReturnActions.Add(new UnitTransaction(cE, endPos, cE.Position, 0.2f));
			}
		}
		if(actions.Count != 0){
			unitTransactions.Add(actions);

			// Damage equals the number of melee attackers. It is captured now so the one-shot
			// action can apply it after the lunge batch finishes.
			int hpToRemove = actions.Count;
			meleeDamageActions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
				sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXHittingPlayer", new Godot.Collections.Dictionary<string, string>(){});
				PlayerTakeDamage(hpToRemove);
			}));
		}
		
		if(meleeDamageActions.Count != 0){
			unitTransactions.Add(meleeDamageActions);
		}
		if(meleeReturnActions.Count != 0){
			unitTransactions.Add(meleeReturnActions);
		}
		
		actions = new List<UnitTransaction>();
		foreach(Enemy cE in currentEnemies){
			if(cE.isDead){
				continue;
			}
			// Enemy coordinates change now, before the slide animation plays, so any later check
			// already sees the new cells.
			if(cE.plannedAction == PlannedMove.Moving){
				actions.Add(new UnitTransaction(cE, groundTiles[cE.posZ][cE.posX,cE.posY].Position, groundTiles[cE.fPosZ][cE.fPosX,cE.fPosY].Position, 0.4f));
				cE.posX = cE.fPosX;
				cE.posY = cE.fPosY;
				cE.posZ = cE.fPosZ;
			}
		}
		if(actions.Count != 0){
			sb.EmitSignal(SignalBusBase.snPlayAudio, "SFXMovingEnemy", new Godot.Collections.Dictionary<string, string>(){});
			unitTransactions.Add(actions);
		}

		actions = new List<UnitTransaction>();
		// If damage caused game over, the state stays gameOver and only the reset input works.
		actions.Add(new UnitTransaction((Node2D node, double transitionLevel) => {
			ClearOldEnemyState();
			if(currentGameState != GameState.gameOver){
				currentGameState = GameState.playingPlayer;
			}
		}));
		unitTransactions.Add(actions);
	}

	private void PlayerTakeDamage(int dmgCount)
	{
		playerHealth -= dmgCount;
		CheckForLoss();
	}

	/// <summary>
	/// Shows game over once health reaches 0 or below, unless canDie is false.
	/// </summary>
	private void CheckForLoss()
	{
		GD.Print("GameLost");
		if(playerHealth <= 0 && canDie){
			showGameOver();
		}
	}

	private void showGameOver()
	{
		sb.EmitSignal(SignalBusBase.snPlayAudio, AudioMasterBase.AE_GAME_LOSS, new Godot.Collections.Dictionary<string, string>(){});
		currentGameState = GameState.gameOver;
		gameUI.ShowGameOverMessage(currentGameLevel);
	}

	/// <summary>
	/// True when no enemy in the list is alive, which includes an empty list.
	/// </summary>
	private bool CheckIfLevelClear()
	{
		foreach(Enemy cE in currentEnemies){
			if(!cE.isDead){
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Plans in three passes over all enemies. Melee types attack when adjacent to the player, or,
	/// when allowed to switch layers, when on the player's cell. Ranged single-floor types attack
	/// when they have a clear line. Any enemy whose plannedAction is still Idle steps one cell
	/// toward the player. Moves are checked in list order with checkEnemyFutureMove, so each
	/// planned move reserves its target and frees its source for the enemies after it.
	/// </summary>
	private void CalculateEnemyMovement()
	{
		// To start off we just do the melee attacks when possible
		foreach(var cE in currentEnemies){
			if(cE.eRes.attackType == TypeOfAttack.Melee){
				if(EntityCanMeleeAttack(cE.posX, cE.posY, cE.posZ, cE.height,
					cE.eRes.canSwitchLayers, playerXPos, playerYPos, playerHeadLevel, 2)){
						cE.plannedAction = PlannedMove.MeleeAttack;
						cE.fPosX = playerXPos;
						cE.fPosY = playerYPos;
						cE.fPosZ = cE.posZ;
					}
			}
		}
		// Ranged attacks
		foreach(var cE in currentEnemies){
			if(cE.eRes.attackType == TypeOfAttack.RangedSingleFloor){
				int foundLevel = EntityCanRangedAttack(cE.posX, cE.posY, cE.posZ, cE.height,
					playerXPos, playerYPos, playerHeadLevel, 2, cE.eRes.attackRange);
				if(foundLevel >= 0){
					cE.plannedAction = PlannedMove.RangedAttack;
					cE.fPosX = playerXPos;
					cE.fPosY = playerYPos;
					// foundLevel is an index into the enemy's covered layers; zLevels turns it
					// into the actual layer the shot travels on.
					cE.fPosZ = zLevels[cE.posZ][foundLevel];
				}
			}
		}
		// Enemies that don't have attack actions, moves towards player
		foreach(var cE in currentEnemies){
			if(cE.plannedAction == PlannedMove.Idle){
				// Example: from (2,3) toward the player at (4,7), the first choice is index 3, one
				// step down-right; if that is blocked, indices 4, 5 and so on are tried. The 9
				// tries cover all eight directions, with the last one retrying the first. If none
				// is free, the enemy stays Idle.
				int newDir = CalcFirstAttackDirection(cE.posX, cE.posY);
				if(newDir == -1){
					GD.Print("Failed to find movement dir");
					continue;
				}
				for(var i = 0; i < 9; i++){
					var dir = movementPriority[newDir];
					if(isTileFree(cE.posX+dir[0], cE.posY+dir[1], cE.posZ, cE.height, false, true)){
						cE.plannedAction = PlannedMove.Moving;
						cE.fPosX = cE.posX+dir[0];
						cE.fPosY = cE.posY+dir[1];
						cE.fPosZ = cE.posZ;
						break;
					}
					newDir++;
					if(newDir >= movementPriority.Length){
						newDir = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps the signs of the offset to the player onto a movementPriority index: a straight line
	/// when one axis matches, otherwise the diagonal toward the player. For example, an enemy at
	/// (4,10) with the player at (4,7) gives index 0, straight up. The result is -1 only when the
	/// position is the player's own cell.
	/// </summary>
	private int CalcFirstAttackDirection(int pX, int pY)
	{
		int deltaX = playerXPos-pX;
		int deltaY = playerYPos-pY;
		// First we calc walk direction
		if(deltaX == 0 && deltaY >= 1){
			return 4;
		} else if(deltaX == 0 && deltaY <= -1){
			return 0;
		} else if(deltaY == 0 && deltaX >= 1){
			return 2;
		} else if(deltaY == 0 && deltaX <= -1){
			return 6;
		} else if(deltaX > 0 && deltaY > 0){
			return 3;
		} else if(deltaX > 0 && deltaY < 0){
			return 1;
		} else if(deltaX < 0 && deltaY > 0){
			return 5;
		} else if(deltaX < 0 && deltaY < 0){
			return 7;
		} else {
			// Should only get here if we try to attack ourselves
			return -1;
		}
	}

	/// <summary>
	/// True when the attacker stands in one of the eight cells around the target and one of its
	/// covered layers matches one of the target's. Attackers that can switch layers also succeed on
	/// the target's own cell, whatever the layers. Example: a height-1 enemy on layer 0 next to a
	/// player with head 1 (layers 1 and 0) shares layer 0 and can attack.
	/// </summary>
	private bool EntityCanMeleeAttack(int aX, int aY, int aZ, int aH,
		bool aSwitchLayers, int tX, int tY, int tZ, int tH){
		int deltaX = Math.Abs(tX - aX);
        int deltaY = Math.Abs(tY - aY);
		bool isAdjacent = (deltaX == 1 && deltaY == 0) || (deltaX == 0 && deltaY == 1) || 
			(deltaX == 1 && deltaY == 1);
		if(aSwitchLayers && deltaX == 0 && deltaY == 0){
			GD.Print("Can attack, " + aX +" "+ aY+" "+ aZ);
			return true;
		} else if(!isAdjacent){
			return false;
		}
		for(var eIdx = 0; eIdx < aH; eIdx++){
			for(var pHIdx = 0; pHIdx < tH; pHIdx++){
				if(zLevels[aZ][eIdx] == zLevels[tZ][pHIdx]){
					return true;
				}
			}
		}
		return false; 
	}

	// Returns -1 if no ranged attacks available
	private int EntityCanRangedAttack(int aX, int aY, int aZ, int aH,
		int tX, int tY, int tZ, int tH, int range){
		int deltaX = Math.Abs(tX - aX);
        int deltaY = Math.Abs(tY - aY);

		// Ensure entity can attack
		if(deltaX != 0 && deltaY != 0 && deltaX != deltaY){
			return -1;
		} else if(deltaX == 0 && deltaY > range){
			return -1;
		} else if(deltaY == 0 && deltaX > range){
			return -1;
		} else if(deltaX > range){
			return -1;
		}
		int maxDelta = Math.Max(deltaX, deltaY);
		if(maxDelta == 0){
			return -1;
		}
		int dirX = (tX - aX)/maxDelta; // Will be -1, 1 or 0
    	int dirY = (tY - aY)/maxDelta; // Will be -1, 1 or 0
		for(var eIdx = 0; eIdx < aH; eIdx++){
			for(var pHIdx = 0; pHIdx < tH; pHIdx++){
				if(zLevels[aZ][eIdx] == zLevels[tZ][pHIdx]){
					bool canAttack = true;
					for(int stepIdx = 1; stepIdx < maxDelta; stepIdx++){
						int pX = aX + dirX * stepIdx;
						int pY = aY + dirY * stepIdx;
						if(!isTileFree(pX, pY, zLevels[aZ][eIdx], 1, false, false, false)){
							// Dont allow attacking if trying to go through an enemy or rock
							canAttack = false;
						}
					}
					if(canAttack){
						return eIdx;
					}
				}
			}
		}
		return -1;
	}

	private void ClearOldEnemyState()
	{
		foreach(Enemy cE in currentEnemies){
			cE.ClearPlannedState();
		}
	}
	#endregion
	
	#region UnitTransaction
	/// <summary>
	/// One animation step: it moves obj linearly from startPos to endPos over totalDuration and, if
	/// an action was given, calls it every frame with the progress from 0 to 1. A one-shot action
	/// has no node and zero duration, so it runs exactly once and is then inactive. A startPos of
	/// Vector2.Inf means the node's position when the transaction is constructed, not when its
	/// batch starts.
	/// </summary>
	public class UnitTransaction
	{
		public Node2D obj;
		public Vector2 startPos;
		public Vector2 endPos;
		public double totalDuration;
		public double remainingDuration;
		Action<Node2D, double> customAction;
		bool pureAction = false;

		public UnitTransaction(Node2D obj, Vector2 startPos, Vector2 endPos, double totalDuration) : this(obj, startPos, endPos, totalDuration, null){
		}

		public UnitTransaction(Node2D obj, Vector2 endPos, double totalDuration) : this(obj, Vector2.Inf, endPos, totalDuration, null){
		}

		/// <summary>
		/// Keeps the node where it is (the end is its current position) and only drives the
		/// callback, as the alpha fades do.
		/// </summary>
		public UnitTransaction(Node2D obj, double totalDuration, Action<Node2D, double> givenAction) : this(obj, Vector2.Inf, obj.Position, totalDuration, givenAction){
		}

		public UnitTransaction(Action<Node2D, double> givenAction) : this(null, Vector2.Inf, Vector2.Zero, 0, givenAction){
			pureAction = true;
		}

		public UnitTransaction(Node2D obj, Vector2 startPos, Vector2 endPos, double totalDuration, Action<Node2D, double> givenAction){
			this.obj = obj;
			if(startPos != Vector2.Inf){
				this.startPos = startPos;
			} else if(obj != null){
				this.startPos = obj.Position;
			}
			this.endPos = endPos;
			this.totalDuration = totalDuration;
			remainingDuration = totalDuration;
			customAction = givenAction;
		}

		/// <summary>
		/// Example: with totalDuration 0.4, a delta of 0.1 leaves 0.3 remaining, so progress is
		/// 0.25 and the node sits a quarter of the way along. Remaining time is clamped at 0, so
		/// the final frame lands exactly on endPos with progress 1.
		/// </summary>
		public void Process(double timeDelta){
			double processPercent = 1.0;
			if(!pureAction){
				remainingDuration = Mathf.Max(remainingDuration - timeDelta, 0);
				processPercent = Math.Min(1.0, (1.0 - remainingDuration/totalDuration));
				obj.Position = startPos.Lerp(endPos, (float)processPercent);
			}
			if(customAction != null){
				customAction.Invoke(obj, processPercent);
			}
		}

		public bool IsActive(){
			return remainingDuration > 0;
		}
	}
	#endregion
	
	#region settings
	public void ReactToRightClickTile(int posX, int posY, int posZ, GroundTile tile){
		if(IsTransactionHappening()){
			return;
		}
	}

	public void MouseEnteredTile(int posX, int posY, int posZ, GroundTile tile){
		UpdateHighlights(tile, true);
	}

	public void MouseLeftTile(int posX, int posY, int posZ, GroundTile tile){
		UpdateHighlights(tile, false);
	}

	public bool IsTransactionHappening()
	{
		return unitTransactions.Count > 0;
	}

	/// <summary>
	/// Records the hovered tile, then, only on the player's turn with no animations running, clears
	/// all highlights and redraws them. The hovered cell is marked strongly on its own layer and
	/// weakly on the other two, plus the threat area of an enemy covering that exact cell and
	/// layer. The melee threat is the eight surrounding cells on each layer the enemy covers. The
	/// ranged threat is every row, column and diagonal cell within attackRange on those layers,
	/// ignoring blocking.
	/// </summary>
	private void UpdateHighlights(GroundTile tile, bool added)
	{
		// Leaving a tile clears the hover only if it is still the current tile, so an enter event
		// for the next tile that arrives before the old tile's leave event is not lost.
		if(tile != null){
			if(added){
				mouseOverTile = tile;
			} else if(mouseOverTile == tile){
				mouseOverTile = null;
			}
		}

		if(IsTransactionHappening()){
			return;
		}
		if(currentGameState != GameState.playingPlayer){
			return;
		}
		ResetAllTileHighlight();
		if(mouseOverTile != null){
			GroundTile cT = mouseOverTile;
			if(cT.gameTileZPos == 0){
				groundTiles[0][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightStrong);
				groundTiles[1][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
				groundTiles[2][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
			} else if(cT.gameTileZPos == 1){
				groundTiles[0][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
				groundTiles[1][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightStrong);
				groundTiles[2][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
			} else if(cT.gameTileZPos == 2){
				groundTiles[0][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
				groundTiles[1][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightWeak);
				groundTiles[2][cT.gameTileXPos, cT.gameTileYPos].HighlightTile(cHighlightStrong);
			}
			foreach(Enemy cE in currentEnemies){
				if(cE.posX == mouseOverTile.gameTileXPos && cE.posY == mouseOverTile.gameTileYPos){
					bool foundValidMatch = false;
					for(int cLevelIdx = 0; cLevelIdx < cE.height; cLevelIdx++){
						if(zLevels[cE.posZ][cLevelIdx] == mouseOverTile.gameTileZPos){
							foundValidMatch = true;
							break;
						}
					}
					if(foundValidMatch){
						if(cE.eRes.attackType == TypeOfAttack.Melee){
							for(int cLevelIdx = 0; cLevelIdx < cE.height; cLevelIdx++){
								for(int dX = -1; dX <= 1; dX++){
									for(int dY = -1; dY <= 1; dY++){
										if(dX == 0 && dY == 0){
											continue;
										}
										int newX = cE.posX + dX;
										int newY = cE.posY + dY;

										if(newX >= 0 && newX < gridXSize && newY >= 0 && newY < gridYSize){
											GroundTile cT2 = groundTiles[zLevels[cE.posZ][cLevelIdx]][newX, newY];
											cT2.ShowAttackIndicator(cAttackHighlightMelee);
											cT2.UpdateVisualization();
										}
									}
								}
							}
							return;
						} else if(cE.eRes.attackType == TypeOfAttack.RangedSingleFloor){
							for(int cLevelIdx = 0; cLevelIdx < cE.height; cLevelIdx++){
								int maxDelta = cE.eRes.attackRange;
								for(int dX = -maxDelta; dX <= maxDelta; dX++){
									for(int dY = -maxDelta; dY <= maxDelta; dY++){
										if(dX == 0 && dY == 0){
											continue;
										}
										int newX = cE.posX + dX;
										int newY = cE.posY + dY;

										if(newX >= 0 && newX < gridXSize && newY >= 0 && newY < gridYSize){
											if(dX == 0 || dY == 0 || Math.Abs(dX) == Math.Abs(dY)){
												GroundTile cT2 = groundTiles[zLevels[cE.posZ][cLevelIdx]][newX, newY];
												cT2.ShowAttackIndicator(cAttackHighlightRanged);
												cT2.UpdateVisualization();
											}
										}
									}
								}
							}
							return;
						}
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Turns off highlights on all 3×9×14 = 378 tiles.
	/// </summary>
	private void ResetAllTileHighlight()
	{
		for(var pLevelIdx = 0; pLevelIdx < 3; pLevelIdx++){
			for(var pXPos = 0; pXPos < gridXSize; pXPos++){
				for(var pYPos = 0; pYPos < gridYSize; pYPos++){
					groundTiles[pLevelIdx][pXPos,pYPos].TurnOffHighlight();
				}
			}
		}
	}

	/// <summary>
	/// A cell is enterable only when both of the player's layers there (height 2) are free of
	/// enemies and rocks. The player and spawn-radius checks are off, since the player is the one
	/// moving.
	/// </summary>
	private bool CanEnterField(int headX, int headY, int headZ)
	{
		return isTileFree(headX, headY, headZ, 2, false, false, false);
	}
	#endregion
	#region cleanup
	/// <summary>
	/// Detaches the enemy from its parent and from currentEnemies before freeing it, so later
	/// collision checks no longer see it.
	/// </summary>
	private void RemoveEnemy(Enemy cE)
	{
		cE.GetParent().RemoveChild(cE);
		currentEnemies.Remove(cE);
		cE.QueueFree();
	}
	#endregion
}
