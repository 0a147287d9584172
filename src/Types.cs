/*
 * Named option sets, numbered from zero in declaration order, so each enum's default value is its
 * first member.
 */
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

    public enum BorderStyles
    {
        None,
        Raised,
        Sunken
    }

    public enum ScaleMarkPositions
    {
        Start,
        End
    }

    public enum ScaleOrientations
    {
        /// <summary>
        /// Left is this enum's only member.
        /// </summary>
        Left
    }
}
