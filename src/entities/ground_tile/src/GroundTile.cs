/*
 * A floor tile node that idles, sometimes plays a one-shot "animating" clip at random intervals,
 * tints itself, shows or hides an attack indicator, and passes clicks and hover events with its
 * grid coordinates to the GameScreen given in Setup. _Ready finds child nodes, connects the Area2D
 * signals and makes the first animation roll. _PhysicsProcess counts down to the next roll unless
 * the clip is playing, and animFinished rolls again when it ends. Highlight and indicator
 * visibility are kept in fields and reach the nodes only through UpdateVisualization.
 */
using Godot;
using PhantomWarlock;
using System;

/*
 * Represents an individual floor tile.
 */
public partial class GroundTile : Node2D
{
    private int animateWaitTimeMin = 5;
    private int animateWaitTimeMax = 15;
    private int waitTimeInterval;
    /// <summary>
    /// Chance per roll, 5%, that the tile plays the clip instead of waiting again.
    /// </summary>
    private double animChance = 0.05f;
    private double countDownTime;
    private Random rnd= new Random();

	private AnimatedSprite2D tileSprite;
	private Area2D clickArea;

    public int gameTileXPos = -1;
    public int gameTileYPos = -1;
    public int gameTileZPos = -1;
    private GameScreen gameScreen;

    private Sprite2D spriteAttackIndicator;

    private bool showingFancy;

    public static Color mouseOffColor = new Color(1f, 1f, 1f, 1f);
    private bool tileIsSelected = false;
    private bool mouseIsOver = false;
    private Color highlightColor = mouseOffColor;
    private bool showAttackIndicator = false;

    public override void _Ready()
    {
        // With the defaults this is 15 - 5 = 10 seconds, the random spread added to the minimum
        // wait.
        waitTimeInterval = animateWaitTimeMax - animateWaitTimeMin;
        

        tileSprite = GetNode<AnimatedSprite2D>("%AnimatedSprite2D");
        clickArea = GetNode<Area2D>("%ClickArea");
        spriteAttackIndicator = GetNode<Sprite2D>("spriteAttackIndicator");
        clickArea.Connect("input_event", new Callable(this, nameof(onTileMouseEvent)));
           clickArea.Connect("mouse_entered", new Callable(this, nameof(onMouseEntered)));

           clickArea.Connect("mouse_exited", new Callable(this, nameof(onMouseExited)));
        tileSprite.AnimationFinished += animFinished;

        tileSprite.Play("idle");

        doAnimChangeRoll();

        UpdateVisualization();

    }

    /// <summary>
    /// Until this runs, the coordinates stay -1 and gameScreen stays null, so the mouse handlers'
    /// null-conditional calls do nothing.
    /// </summary>
    public void Setup(int posX, int posY, int posZ, GameScreen gameScreen)
    {
        this.gameTileXPos = posX;
        this.gameTileYPos = posY;
        this.gameTileZPos = posZ;
        this.gameScreen = gameScreen;
    }

    public override void _Process(double delta)
    {

    }

    public override void _PhysicsProcess(double delta)
    {

        // The countdown pauses while the clip plays; animFinished restarts rolling.
        if (showingFancy)
        {
            return;
        }
        countDownTime -= delta;
        if (countDownTime <= 0)
        {
            doAnimChangeRoll();
        }

    }

    /// <summary>
    /// For example, a draw of 0.03 is below 0.05 and starts the clip, while 0.4 only sets a new
    /// wait.
    /// </summary>
    private void doAnimChangeRoll()
    {
        
        if (rnd.NextDouble() < animChance)
        {
            this.showingFancy = true;
            tileSprite.Play("animating");
        }
        else
        {
            this.showingFancy = false;
            this.countDownTime = getNextWaitTime();
        }
    }

    private void animFinished()
    {
        // Finish events are ignored unless a roll started the clip.
        if (!showingFancy)
        {
            return;
        }
        
            this.showingFancy = false;
            tileSprite.Play("idle");
            doAnimChangeRoll();
        
    }

    // modify things based on the game state
    public void UpdateVisualization()
    {
        // Modulate on this node also tints its children, including the indicator sprite.
        this.Modulate = this.highlightColor;
        this.spriteAttackIndicator.Visible = this.showAttackIndicator;


    }

    public void HighlightTile(Color highlightColor)
    {
        this.highlightColor = highlightColor;
        UpdateVisualization();
    }

    public void TurnOffHighlight()
    {
        this.highlightColor = mouseOffColor;
        this.HideAttackIndicator();
        UpdateVisualization();
    }

    private double getNextWaitTime()
    {

        // NextDouble is in [0, 1), so the wait is in [5, 15) seconds; a draw of 0.3 gives 0.3 * 10
        // + 5 = 8.
        return (rnd.NextDouble() * waitTimeInterval + animateWaitTimeMin);
    }



    private void onTileMouseEvent(Node viewport, InputEvent @event, int shape_idx)
    {
        // Check if it's a mouse button pressed event
        if (@event is InputEventMouseButton mouseEvent && @event.IsPressed())
        {
            GD.Print("Mouse clicked - " + this.gameTileXPos + " - " + this.gameTileYPos + " - " + this.gameTileZPos + " | Left:" + (mouseEvent.ButtonIndex == MouseButton.Left));
            if (mouseEvent.ButtonIndex == MouseButton.Left)
            {
                gameScreen?.ReactToLeftClickTile(this.gameTileXPos, this.gameTileYPos, this.gameTileZPos, this);

            } else if (mouseEvent.ButtonIndex == MouseButton.Right) {
                gameScreen?.ReactToRightClickTile(this.gameTileXPos, this.gameTileYPos, this.gameTileZPos, this);
                this.tileIsSelected = !this.tileIsSelected;
            }
            
            UpdateVisualization();
        }
    }

    private void onMouseEntered()
    {
        this.mouseIsOver = true;
        UpdateVisualization();

        gameScreen?.MouseEnteredTile(gameTileXPos, gameTileYPos, gameTileZPos, this);

    }
    private void onMouseExited()
    {
        this.mouseIsOver = false;
        UpdateVisualization();
        gameScreen?.MouseLeftTile(gameTileXPos, gameTileYPos, gameTileZPos, this);

    }

    /// <summary>
    /// Only the indicator's own tint changes at once; it becomes visible at the next
    /// UpdateVisualization, such as the one HighlightTile makes.
    /// </summary>
    public void ShowAttackIndicator(Color attackColor)
    {
        this.spriteAttackIndicator.Modulate = attackColor;
        this.showAttackIndicator = true;
    }
    public void HideAttackIndicator()
    {
        this.spriteAttackIndicator.Modulate = mouseOffColor;
        this.showAttackIndicator = false;
    }
}
