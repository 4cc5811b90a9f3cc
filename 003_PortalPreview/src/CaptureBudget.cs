/*
 * Converts a millisecond allowance to Stopwatch ticks; for example, 2 ms at a 10 MHz frequency
 * gives 20,000 ticks. Infinity maps to long.MaxValue, which disables the deadline. Restart begins
 * a new allowance from the current timestamp.
 */
using System.Diagnostics;
namespace PortalPreview {
// One frame's capture allowance, measured with System.Diagnostics ticks.
internal sealed class CaptureBudget {
    readonly long _ticks;
    long _deadline;
    internal static CaptureBudget Unlimited =>
        new CaptureBudget(double.PositiveInfinity);
    internal CaptureBudget(double milliseconds) {
        _ticks = double.IsPositiveInfinity(milliseconds) ? long.MaxValue :
            (long)(milliseconds * Stopwatch.Frequency / 1000.0);
        Restart();
    }
    internal bool IsUnlimited => _ticks == long.MaxValue;
    internal void Restart() => _deadline = IsUnlimited ? long.MaxValue :
        Stopwatch.GetTimestamp() + _ticks;
    internal bool Spent => !IsUnlimited && Stopwatch.GetTimestamp() >= _deadline;
}
}
