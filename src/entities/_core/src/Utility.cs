using Godot;

public static class Utility
{
	// Microseconds since the engine started.
	public static ulong GetTimestampUs(){
		return Time.GetTicksUsec();
	}
}
