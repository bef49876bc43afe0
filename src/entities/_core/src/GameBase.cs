using Godot;

// Base of the game scenes: reaches the autoloads and the scene's fader.
public partial class GameBase : Node2D
{
	protected SignalBus sb;
	protected GlobalState gs;
	protected Fader fader;

	protected bool waitingForEntryFade = false;
	protected bool waitingForExitFade = false;

	public override void _Ready(){
		sb = this.GetNode<SignalBus>("/root/SignalBus");
		gs = this.GetNode<GlobalState>("/root/GlobalState");
		fader = this.GetNode<Fader>("%Fader");
	}
}
