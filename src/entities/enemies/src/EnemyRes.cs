using Godot;

// One kind of enemy, kept as a resource under entities/enemies/res/.
public partial class EnemyRes : Resource
{
  [Export]
  public int spawnWeight = 1;
  [Export]
  public int spawnHeight = 1;
  [Export]
  public SpriteFrames animations;
  [Export]
  public GameScreen.TypeOfAttack attackType = GameScreen.TypeOfAttack.Melee;
  [Export]
  public bool canSwitchLayers = false;
  [Export]
  public int attackRange = 1;
}
