namespace CyveDex.Controls
{
    public enum CursorEndStyles
    {
        None,
        Line,
        Triangle,
        Diamond
    };

    public enum TraceRangeSources
    {
        Self,
        Source,
        LeftScale,
        RightScale
    }
}
