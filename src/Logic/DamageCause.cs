namespace RoundsBots.Logic
{
    /// <summary>
    /// Where a player's damage came from.
    /// </summary>
    public enum DamageCause
    {
        Player,
        Self,
        Bounds,
        Hazard
    }
}
