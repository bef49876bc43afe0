/*
 * Two routes start the game, the Start button and the start-game input action; Quit leaves it.
 */
using Godot;

namespace PhantomWarlock;

// The main scene: starts the game or quits.
public partial class MainMenu : MenuBase{
	private Button btnStart;
	private Button btnQuit;

	public override void _Ready()
	{
		// Sets gs, which both button handlers and _Input rely on.
		base._Ready();
		btnStart = GetNode<Button>("%btnStart");
		btnQuit = GetNode<Button>("%btnQuit");

		btnStart.Pressed += () => { gs.GoToGame(); };
		btnQuit.Pressed += () => { gs.ExitGame(); };
	}

	public override void _Input(InputEvent inputEvent)
	{
		if (Input.IsActionJustPressed(GlobalState._InputStartGame))
		{
			gs.GoToGame();
		}
	}
}
