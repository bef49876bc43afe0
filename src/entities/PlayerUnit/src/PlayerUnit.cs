using Godot;

// One of the warlock's three units, one a layer; GameScreen moves and tints it.
public partial class PlayerUnit : Node2D
{
}
