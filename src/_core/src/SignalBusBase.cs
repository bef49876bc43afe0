using Godot;

public partial class SignalBusBase : Node
{
    // Edit this file to add more signals to your globally
    private static string EVENT_HANDLER = "EventHandler";

    public static string snToggleMusic = getSignalName(nameof(ToggleMuteMusicEventHandler));
    public static string snToggleSound = getSignalName(nameof(ToggleMuteSoundEffectsEventHandler));
    public static string snPlayAudio = getSignalName(nameof(PlayAudioEventHandler));

    // Method to ignore the event handler trailing text in the signal name so we can get the correct signal name.
    private static string getSignalName(string originalName)
    {
        return originalName.Substring(0, originalName.IndexOf(EVENT_HANDLER));
    }

    [Signal]
    public delegate void PlayAudioEventHandler(string audioName, Godot.Collections.Dictionary<string, string> audioConfig);

    [Signal]
    public delegate void ToggleMuteMusicEventHandler();

    [Signal]
    public delegate void ToggleMuteSoundEffectsEventHandler();
}
