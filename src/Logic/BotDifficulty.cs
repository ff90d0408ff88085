namespace RoundsBots.Logic
{
    /// <summary>
    /// Bot skill level; the menu slider casts 0..2 to it.
    /// </summary>
    public enum BotDifficulty
    {
        Easy,
        Normal,
        Hard
    }
}
