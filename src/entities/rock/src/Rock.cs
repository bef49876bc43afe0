/*
 * Keeps the rock's three position values and its GameScreen, set together only through Setup.
 */
using Godot;

public partial class Rock : Node2D
{
  GameScreen gs;

  public int posX;
  public int posY;
  public int posZ;

  public void Setup(GameScreen gs, int pX, int pY, int pZ) {
    this.gs = gs;
    this.posX = pX;
    this.posY = pY;
    this.posZ = pZ;
  }
}
