using Godot;
using System;

// Covers or uncovers the screen with a wipe, then calls back once.
public partial class Fader : ColorRect
{
	public enum FadeType { Diagonal, Vertical }

	private Vector2 wipeDirection;
	private bool covering;
	private double durationMs;
	private double elapsedMs;
	private Action done;

	// Uncovers the screen over durationMs milliseconds.
	public void FadeIn(FadeType fadeType, float durationMs, Action done){
		StartFade(fadeType, durationMs, done, false);
	}

	// Covers the screen over durationMs milliseconds.
	public void FadeOut(FadeType fadeType, float durationMs, Action done){
		StartFade(fadeType, durationMs, done, true);
	}

	private void StartFade(FadeType fadeType, float durationMs, Action done, bool covering){
		wipeDirection = fadeType == FadeType.Diagonal ? new Vector2(GlobalStateBase.gameTargetWidth, GlobalStateBase.gameTargetHeight) : new Vector2(0, GlobalStateBase.gameTargetHeight);
		this.covering = covering;
		this.durationMs = durationMs;
		this.done = done;
		elapsedMs = 0;
		Visible = true;
		Position = covering ? wipeDirection : Vector2.Zero;
	}

	public override void _Process(double delta){
		if(done == null){
			return;
		}
		elapsedMs += delta * 1000.0;
		float progress = (float)Math.Min(elapsedMs / durationMs, 1.0);
		// Covering slides the fader in from off screen, uncovering slides it out
		Position = wipeDirection * (covering ? 1.0f - progress : progress);
		if(progress >= 1.0f){
			Visible = covering;
			Action callback = done;
			done = null;
			callback();
		}
	}
}
