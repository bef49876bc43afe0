/*
 * Lets the game screen set off an explosion, with Explode restarting the particle effect from its
 * start.
 */
using Godot;

public partial class Explosion : Node2D
{
  GameScreen gs;

  GpuParticles2D particles;
  public override void _Ready()
  {
    particles = GetNode<GpuParticles2D>("%GPUParticles2D");
  }

  public override void _Process(double delta)
  {}

  public void Setup(GameScreen gs) {
    this.gs = gs;
  }

  public void Explode() {
    particles.Restart();
  }
}
