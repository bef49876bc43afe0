using Godot;
using System.Collections.Generic;

// This script is used to play all sounds in the game.
// Actual sound resources are linked in the scene file
// This allows us to play all sounds from a unified access point.
// Sounds mapping is done with a dictionary on all sounds in the game
// this means that all sounds must have a unique name.
// If a sound that's not in the list of AudioEvents should be played
// you can use the LoadAndMapAudio function below to add it to the dictionary

public partial class AudioMasterBase : Godot.Node
{
	// List of "events" can freely be either added or removed.
	// It's just a logical constant list in the script, the actual name mapping can be done
	// both from code and from the Godot editor. There it's easier to link names with sound resources.
	public const string AE_UI_CLICK = "SFXUIClick";
	public const string AE_UI_OPEN_WINDOW = "SFXUIOpenWindow";
	public const string AE_GAME_WON = "SFXGameWon";
	public const string AE_GAME_LOSS = "SFXGameLoss";

	private Dictionary<string, AudioStreamPlayer> audioMapping = new Dictionary<string, AudioStreamPlayer>();
	protected SignalBus sb;
	private bool soundsMusicMuted = false;
	private bool soundsEffectsMuted = false;

	private uint volumeMusic = 100;
	private uint volumeSfx = 100;

	public override void _Ready(){
		sb = this.GetNode<SignalBus>("/root/SignalBus");
		sb.EmitSignal(SignalBusBase.snToggleMusic, true);
		sb.Connect(SignalBusBase.snPlayAudio, new Callable(this, nameof(this.SignalPlayAudio)));
		sb.Connect(SignalBusBase.snToggleMusic, new Callable(this, nameof(this.SignalToggleMuteMusic)));
		sb.Connect(SignalBusBase.snToggleSound, new Callable(this, nameof(this.SignalToggleMuteSoundEffects)));
	}

	public void SignalPlayAudio(string audioName, Godot.Collections.Dictionary<string, string> audioConfig)
	{
		if (!audioMapping.ContainsKey(audioName)) 
		{
			GD.PrintErr("Audio map does not contain the following audio: [" + audioName + "]");
			return;            
		}

		audioMapping[audioName].Play(0);
		
	}

	private void SignalToggleMuteMusic()
	{
		soundsMusicMuted = !soundsMusicMuted;
		setMuted(soundsMusicMuted, true);
	}

	private void SignalToggleMuteSoundEffects()
	{
		soundsEffectsMuted = !soundsEffectsMuted;
		setMuted(soundsEffectsMuted, false);
	}

	private void setMuted(bool newSoundState, bool muteMusic){
		if (muteMusic){
			AudioServer.SetBusMute(1, newSoundState);
		}
		else{
			AudioServer.SetBusMute(2, newSoundState);
		}
	}

	// Loads an 'AudioStreamPlayer' called 'nodePath', and maps it to the string 'mappingString'
	public void LoadAndMapAudio(string nodePath, string mappingString)
	{
		AudioStreamPlayer audioStream = this.GetNode<AudioStreamPlayer>(nodePath);
		if (audioStream == null) {
			GD.PrintErr("[AudioMasterBase] LoadAndMapAudio, failed to find audio for the key: [" + mappingString + "] and with the node path: [" + nodePath + "]");
			return;            
		}

		if (audioMapping.ContainsKey(mappingString)) 
		{
			GD.PrintErr("[AudioMasterBase] LoadAndMapAudio, audio mapping already contains an entry for the key: [" + mappingString + "]. Trying to load the following node path: [" + nodePath + "]");
			return;            
		}

		audioMapping[mappingString] = audioStream;
	}
}
