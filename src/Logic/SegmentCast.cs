namespace RoundsBots.Logic
{
    /// <summary>
    /// Casts the segment from (ax, ay) to (bx, by); true with the nearest wall hit and its normal.
    /// </summary>
    public delegate bool SegmentCast(float ax, float ay, float bx, float by,
        out float hitX, out float hitY, out float normalX, out float normalY);
}
