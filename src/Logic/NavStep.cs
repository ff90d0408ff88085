namespace RoundsBots.Logic
{
    /// <summary>
    /// One grid cell on a route together with the move that enters it.
    /// </summary>
    public readonly struct NavStep
    {
        /// <summary>
        /// Move is the move into this cell from the one before it, the start cell for a route's
        /// first step.
        /// </summary>
        public NavStep(int x, int y, NavMove move)
        {
            X = x;
            Y = y;
            Move = move;
        }

        public int X { get; }
        public int Y { get; }
        public NavMove Move { get; }
    }
}
