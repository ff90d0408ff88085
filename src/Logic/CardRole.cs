namespace RoundsBots.Logic
{
    /// <summary>
    /// What a card mainly does for its owner.
    /// </summary>
    public enum CardRole
    {
        None,
        Offense,
        Defense,
        Utility
    }
}
