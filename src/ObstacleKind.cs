namespace RoundsBots
{
	/// <summary>
	/// What blocks a bot's way (Destructibles.FindAhead).
	/// </summary>
	public enum ObstacleKind
	{
		None,
		Solid,
		Breakable,
		Movable
	}
}
