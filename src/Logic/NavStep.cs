namespace RoundsBots.Logic
{
    /// <summary>
    /// One grid cell on a route together with the move that leaves it.
    /// </summary>
    public readonly struct NavStep
    {
        /// <summary>
        /// Move is the move out of this cell, not the one that entered it.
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
