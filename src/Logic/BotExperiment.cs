namespace RoundsBots.Logic
{
    /// <summary>
    /// The feature that bots with an odd id turn off for an A/B run.
    /// </summary>
    public enum BotExperiment
    {
        None,
        Off,
        NoHide,
        NoBreakObstacles,
        NoCloseBlock,
        NoLoadoutDistance
    }
}
