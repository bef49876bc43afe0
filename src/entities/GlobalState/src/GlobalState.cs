/*
 * Tracks which top-level scene is active and switches between the main menu and game scenes, with
 * shared input action name constants. On ready it records the main menu as current when a MainMenu
 * node sits under the root, and may jump to the game; GoToMenu and GoToGame each set the tracked
 * scene, then load that scene's file.
 */
using Godot;

public partial class GlobalState : GlobalStateBase{

    public const string _InputStartGame = "startGame";
    public const string _InputOpenMenu = "openMenu";
    public const string _InputReset = "reset";
    public const string _InputMoveUp = "move_up";
    public const string _InputMoveLeft = "move_left";
    public const string _InputMoveDown = "move_down";
    public const string _InputMoveRight = "move_right";
    
    private enum GameScene{
        unknown,
        main_menu,
        game
    }

    private enum GameState{
        playing,
        paused,
        death,
        win
    }

    private const string initialSceneName = "/root/MainMenu";
    private const string mainMenuSceneName = "res://entities/MainMenu/MainMenu.tscn";
    private const string gameSceneName = "res://entities/GameScreen/GameScreen.tscn";

    /// <summary>
    /// Starts as unknown, the enum's first member, until _Ready finds the menu node or a GoTo
    /// method runs.
    /// </summary>
    private GameScene currentScene;
    private GameState currentGameState;

	public GlobalState(){
        gameName = "Phantom Warlock";
        gameVersion = "1.0";
    }

    public override void _Ready(){
        base._Ready();
        GD.Print("Global state loaded");

        skipMenu = false;

        // GetNodeOrNull returns null rather than failing, so launching from another scene leaves
        // currentScene unknown.
        if (GetNodeOrNull(initialSceneName) != null){
            currentScene = GameScene.main_menu;
        }

        if(currentScene == GameScene.main_menu && skipMenu){
            GoToGame();
        }
    }

    public override void _Input( InputEvent inputEvent){
        base._Input(inputEvent);
    }

    public void GoToMenu(){
        currentScene = GameScene.main_menu;
        GetTree().ChangeSceneToFile(mainMenuSceneName);
    }

    public void GoToGame(){
        // The tracked scene is updated before the load request, so it names the target scene
        // straight away.
        currentScene = GameScene.game;
        GetTree().ChangeSceneToFile(gameSceneName);
    }
}
