/*
 * Holds game-wide constants and settings, turns the mute input actions into SignalBus signals, and
 * rewrites the window title every frame. _Ready must fetch the SignalBus autoload before _Input
 * can emit through sb. Each mute action emits its toggle signal and then requests the UI click
 * sound, with an empty config dictionary.
 */
using Godot;

public partial class GlobalStateBase : Godot.Node
{
	public enum BuildMode
	{
		Debug,
		Release
	}

	public const int gameTargetWidth = 1920;
	public const int gameTargetHeight = 1080;
	public const string _InputMuteMusic = "muteMusic";
	public const string _InputMuteSounds = "muteSounds";
	public bool skipMenu = false;

	public const BuildMode _BuildMode = BuildMode.Release;

	public string gameVersion = "X.X";
	public string gameName = "Game";

	protected SignalBus sb;
	public override void _Ready(){
		sb = this.GetNode<SignalBus>("/root/SignalBus");
	}

	public override void _Input(InputEvent inputEvent)
	{
		// The two checks are independent, so one event matching both actions toggles music and
		// sound effects and requests the click twice.
		if (inputEvent.IsActionPressed(_InputMuteMusic))
		{
			sb.EmitSignal(SignalBusBase.snToggleMusic);
			sb.EmitSignal(SignalBusBase.snPlayAudio, AudioMasterBase.AE_UI_CLICK, new Godot.Collections.Dictionary<string, string>());
		}
		if (inputEvent.IsActionPressed(_InputMuteSounds))
		{
			sb.EmitSignal(SignalBusBase.snToggleSound);
			sb.EmitSignal(SignalBusBase.snPlayAudio, AudioMasterBase.AE_UI_CLICK, new Godot.Collections.Dictionary<string, string>());
		}
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		// The size is read every frame, so the title follows window resizes as well as the fps
		// value.
		Vector2I windowSize = DisplayServer.WindowGetSize();

		// Show metadata about the game in the title
		// this is also used to give feedback if the game is run
		// with an experimental or unreleased version.
		DisplayServer.WindowSetTitle (
			gameName + 
			" | version: " + 
			gameVersion +
			" | fps: " +
			Engine.GetFramesPerSecond().ToString() + 
			" | " + 
			windowSize.X.ToString() + "x" + 
			windowSize.Y.ToString()
		);
	}

	public void ExitGame(){
		GetTree().Quit();
	}
}
