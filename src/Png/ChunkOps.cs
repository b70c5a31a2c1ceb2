namespace Png
{
    /// <summary>
    /// fcTL dispose_op: what happens to the frame's region before the next frame is drawn.
    /// </summary>
    public enum DisposeOp : byte
    {
        None = 0,
        Back = 1,
        Previous = 2,
    }

    /// <summary>
    /// fcTL blend_op: 0 replaces the region, 1 draws the frame over it.
    /// </summary>
    public enum BlendOp : byte
    {
        Source = 0,
        Over = 1,
    }
}
