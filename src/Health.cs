/*
 * Row verdicts; StatusProbe gives Neutral to rows that only report facts.
 */
namespace CortexManager
{
    public enum Health
    {
        Good = 0,
        Warn = 1,
        Bad = 2,
        Neutral = 3,
    }
}
