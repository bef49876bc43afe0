using Godot;

// The game's global signal bus, autoloaded at /root/SignalBus. The signals live in SignalBusBase.
public partial class SignalBus : SignalBusBase
{
}
