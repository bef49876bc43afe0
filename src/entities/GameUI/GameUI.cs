/*
 * Runs the in-game HUD: on ready it looks up its labels, heart images, buttons and the game-over
 * panel, and wires five ability buttons to forward presses to a game screen. Init must supply that
 * screen; until then presses do nothing. Setters then take health, energy, level and state text
 * and show them. Health is drawn as three hearts, each a full and empty image shown opposite to
 * each other.
 */
using Godot;

public partial class GameUI : MenuBase{
    public enum GameOverReason{
        gameWon,
        gameLostEnergy,
        gameLostHitpoints

    }

	private Label lblGameOver;
	private Label lblEnergy;
	private Label lblLevel;
	private Label lblGameState;

	private TextureRect trHeart_1_full;
	private TextureRect trHeart_1_empty;
	private TextureRect trHeart_2_full;
	private TextureRect trHeart_2_empty;
	private TextureRect trHeart_3_full;
	private TextureRect trHeart_3_empty;

	private Control gameStateholder;

	private GameScreen gameScreen;

	private Button btnSkipTurn;
	private Button btnVertSpell;
	private Button btnCross;
	private Button btnDiagonals;
	private Button btnQueen;

	private CenterContainer ccGameOver;

//----------------------------------------------------
	public override void _Ready()
	{
		base._Ready();
		lblGameOver = GetNode<Label>("mcRoot/ccGameOver/mcGameOver/mcContent/Label");
		lblEnergy = GetNode("%lblValueEnergy") as Label;
		lblLevel = GetNode("%lblLevel") as Label;
		lblGameState = GetNode("%lblGState") as Label;


		gameStateholder = GetNode("%hbTopBar4") as Control;


		trHeart_1_full = GetNode("%tr1_full") as TextureRect;
		trHeart_1_empty = GetNode("%tr1_empty") as TextureRect;
		trHeart_2_full = GetNode("%tr2_full") as TextureRect;
		trHeart_2_empty = GetNode("%tr2_empty") as TextureRect;
		trHeart_3_full = GetNode("%tr3_full") as TextureRect;
		trHeart_3_empty = GetNode("%tr3_empty") as TextureRect;

		btnSkipTurn = GetNode<Button>("%btnSkip");
		btnVertSpell = GetNode<Button>("%btnVertBlast");
		btnCross = GetNode<Button>("%btnVertBlast2");
		btnDiagonals = GetNode<Button>("%btnVertBlast3");
		btnQueen = GetNode<Button>("%btnVertBlast4");

		// The null-conditional call means a press before Init is silently ignored rather than
		// throwing.
		btnSkipTurn.Pressed += () => { gameScreen?.AbilitySkipTurn(); };
		btnVertSpell.Pressed += () => { gameScreen?.AbilityCastVertSpell(); };
		btnCross.Pressed += () => { gameScreen?.AbilityCastCross(); };
		btnDiagonals.Pressed += () => { gameScreen?.AbilityCastDiagonals(); };
		btnQueen.Pressed += () => { gameScreen?.AbilityCastQueen(); };

		ccGameOver = GetNode<CenterContainer>("mcRoot/ccGameOver");
		// The game-over panel and the state bar start hidden; ShowGameOverMessage is what reveals
		// the panel again.
		ccGameOver.Hide();
		gameStateholder.Hide();

		// Starts the display at three full hearts before any health value arrives.
		SetPlayerHealth(3);
	}

	//----------------------------------------------------
	public void Init(GameScreen gs)
	{
		gameScreen = gs;
	}

	public void HideGameOver()
	{
		ccGameOver.Hide();
	}

	//----------------------------------------------------
	public void ShowGameOverMessage(int finalLevel)
	{
		ccGameOver.Show();
		// Only finalLevel is inserted, so a value of 7 gives "...you reached level 7!" with the
		// rest of the text fixed.
		lblGameOver.Text = $"Sadly you died,\nbut you reached level {finalLevel}!\nBetter luck next time!\n\nPress [R] to start again\nor click [Esc] to go to the menu.";
	}

	//----------------------------------------------------
	public void SetPlayerHealth(int currentHealth)
	{
		//health cannot be less than 0
		var playerHealth = Mathf.Max(0, currentHealth);

		// Heart n is full when health is at least n and empty otherwise, so health 2 shows hearts
		// 1 and 2 full and heart 3 empty. Values above 3 show all full, and negatives, clamped to
		// 0, show all empty.
		if (playerHealth >= 3)
			trHeart_3_full.Show();
		else
			trHeart_3_full.Hide();

		if (playerHealth >= 3)
			trHeart_3_empty.Hide();
		else
			trHeart_3_empty.Show();

		if (playerHealth >= 2)
			trHeart_2_full.Show();
		else
			trHeart_2_full.Hide();

		if (playerHealth >= 2)
			trHeart_2_empty.Hide();
		else
			trHeart_2_empty.Show();

		if (playerHealth >= 1)
			trHeart_1_full.Show();
		else
			trHeart_1_full.Hide();

		if (playerHealth >= 1)
			trHeart_1_empty.Hide();
		else
			trHeart_1_empty.Show();
	}

    //----------------------------------------------------
    public void SetEnergy(int currentEnergy)
    {
		// Shows the raw number with no clamping or formatting.
		lblEnergy.Text = currentEnergy.ToString();
    }

	//----------------------------------------------------
	public void SetLevel(int level)
    {
		lblLevel.Text = level.ToString();
	}

	//----------------------------------------------------
	public void SetGameState(string state)
	{
		// Replaces the label text as given and leaves the visibility of the state bar unchanged.
		lblGameState.Text = state;
	}
}
