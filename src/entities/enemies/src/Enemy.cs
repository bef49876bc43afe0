/*
 * Drives an enemy's three animated sprites from planned-move states and reports back to the game
 * screen. Setup stores the grid position and resource, clears the planned move, gives all sprites
 * the same frames, and shows the second and third sprites only when a tile is passed for them.
 * PlayAnimationForState turns a move into one animation name played on all three sprites. Die
 * marks the enemy dead, raises the sprites and plays "dying". Whenever the first sprite finishes
 * an animation, GameScreen.EnemyHasDied is called with this enemy.
 */
using Godot;

public partial class Enemy : Node2D
{
  GameScreen gs;

  public EnemyRes eRes;

  AnimatedSprite2D enemySprite;
  AnimatedSprite2D enemySprite_2;
  AnimatedSprite2D enemySprite_3;

  public int posX;
  public int posY;
  public int posZ;
  public int height;

  /// <summary>
  /// A value of -1 in these three fields means no target is planned, as set by ClearPlannedState.
  /// </summary>
  public int fPosX;
  public int fPosY;
  public int fPosZ;
  public GameScreen.PlannedMove plannedAction;

  public AnimatedSprite2D[] sprites;

  public bool isDead = false;

  public override void _Ready()
  {
    enemySprite = GetNode<AnimatedSprite2D>("%aSprite");
    enemySprite_2 = GetNode<AnimatedSprite2D>("%aSprite2");
    enemySprite_3 = GetNode<AnimatedSprite2D>("%aSprite3");
    sprites = new AnimatedSprite2D[]{enemySprite, enemySprite_2, enemySprite_3};

    // Only the extra sprites are tinted, and the first sprite keeps its own colors.
    enemySprite_2.Modulate = GameScreen.playerNonHeadColor;
    enemySprite_3.Modulate = GameScreen.playerNonHeadColor;

    // The signal is connected on the first sprite only, so each finished animation calls the
    // callback once, not three times.
    enemySprite.Connect("animation_finished", new Callable(this, "AnimationFinished"));
  }
  public override void _Process(double delta)
  {}

  public void ClearPlannedState() {
    fPosX = -1;
    fPosY = -1;
    fPosZ = -1;

    plannedAction = GameScreen.PlannedMove.Idle;
  }

  /// <summary>
  /// _Ready must already have run, because it fills the sprite fields used here.
  /// </summary>
  public void Setup(GameScreen gs, EnemyRes eRes, int pX, int pY, int pZ, GroundTile secondaryPos, GroundTile ternaryPos) {
    this.eRes = eRes;
    this.gs = gs;
    this.posX = pX;
    this.posY = pY;
    this.posZ = pZ;
    this.height = eRes.spawnHeight;

    ClearPlannedState();

    enemySprite.SpriteFrames = eRes.animations;
    enemySprite_2.SpriteFrames = eRes.animations;
    enemySprite_3.SpriteFrames = eRes.animations;
    if (secondaryPos != null) {
      enemySprite_2.Visible = true;
      enemySprite_2.GlobalPosition = secondaryPos.GlobalPosition;
    } else {
      enemySprite_2.Visible = false;
    }
    if (ternaryPos != null) {
      enemySprite_3.Visible = true;
      enemySprite_3.GlobalPosition = ternaryPos.GlobalPosition;
    } else {
      enemySprite_3.Visible = false;
    }

    PlayAnimationForState(GameScreen.PlannedMove.Idle);
    plannedAction = GameScreen.PlannedMove.Idle;
  }

  public void PlayAnimationForState(GameScreen.PlannedMove plannedMove) {
    switch(plannedMove) {
      case GameScreen.PlannedMove.RangedAttack:
      case GameScreen.PlannedMove.MeleeAttack:
      case GameScreen.PlannedMove.ThrowBomb:
        PlayAnimation("attacking");
        break;
      case GameScreen.PlannedMove.Moving:
        PlayAnimation("moving");
        break;
      case GameScreen.PlannedMove.Idle:
        PlayAnimation("idle");
        break;
      case GameScreen.PlannedMove.Death:
        PlayAnimation("dying");
        break;
    }
  }

  public void Die() {
    isDead = true;
    // A negative Y shifts every sprite's drawing 16 pixels up.
    var offset = new Vector2(0, -16);
    enemySprite.Offset = offset;
    enemySprite_2.Offset = offset;
    enemySprite_3.Offset = offset;
    PlayAnimationForState(GameScreen.PlannedMove.Death);
  }

  public void AnimationFinished() {
    gs.EnemyHasDied(this);
  }

  private void PlayAnimation(string anim) {
    enemySprite.Play(anim);
    enemySprite_2.Play(anim);
    enemySprite_3.Play(anim);
  }
}
