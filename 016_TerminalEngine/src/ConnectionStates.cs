namespace Terminal.Engine
{
	/// <summary>
	/// On is 0 and Off is 1.
	/// </summary>
	public enum ConnectionStates : int
	{
		On,
		Off
	}
}
