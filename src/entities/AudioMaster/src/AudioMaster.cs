using Godot;

// Maps every sound the game plays to a player of that name, on the effects bus
// (bus 2 of default_bus_layout.tres, which N mutes). The players hold no stream yet:
// the sound files are still missing.
public partial class AudioMaster : AudioMasterBase
{
	private static readonly string[] soundNames = {
		AE_UI_CLICK, AE_UI_OPEN_WINDOW, AE_GAME_WON, AE_GAME_LOSS,
		"SFXStartingLevel", "SFXMovingPlayer", "SFXHittingEnemy", "SFXAbilityStand",
		"SFXAbilitySpell", "SFXHittingPlayer", "SFXMovingEnemy"
	};

	public override void _Ready(){
		base._Ready();
		foreach (string soundName in soundNames)
		{
			AddChild(new AudioStreamPlayer { Name = soundName, Bus = "SFX" });
			LoadAndMapAudio(soundName, soundName);
		}
	}
}
