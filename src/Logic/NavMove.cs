namespace RoundsBots.Logic
{
    /// <summary>
    /// The move that takes a bot into a route cell.
    /// </summary>
    public enum NavMove
    {
        None,
        Jump,
        Fall,
        Climb,
        Bounce,
        Break
    }
}
