namespace Aggregator.Agent.Core
{
    /// <summary>
    /// Kinds of counter measure; None is the zero default.
    /// </summary>
    public enum CounterMeasureType
    {
        None = 0,
        PowershellScript = 1,
        JsonCommand = 2
    }
}
