using Godot;

// Base of the menus: reaches the autoloads.
public partial class MenuBase : Control
{
	protected SignalBus sb;
	protected GlobalState gs;

	public override void _Ready(){
		sb = this.GetNode<SignalBus>("/root/SignalBus");
		gs = this.GetNode<GlobalState>("/root/GlobalState");
	}
}
