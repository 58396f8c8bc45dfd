namespace Hoveur.Core;

/// <summary>How far the pointer may wander before what it pointed at no longer stands.</summary>
public static class HoverGeometry
{
    /// <summary>About half a line of text, in pixels.</summary>
    const double HalfLine = 10;

    /// <summary>A pass's answer is dropped once the pointer has moved more than this.</summary>
    const double Steady = 4;

    /// <summary>True once the pointer has left the line the preview stood for.</summary>
    public static bool MovedOffLine(double standingY, double pointerY) => Math.Abs(pointerY - standingY) > HalfLine;

    /// <summary>True while the pointer is still where a recognition pass began.</summary>
    public static bool AnswerStillApplies(double fromX, double fromY, double nowX, double nowY)
        => Math.Abs(nowX - fromX) <= Steady && Math.Abs(nowY - fromY) <= Steady;
}
