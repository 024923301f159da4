/*
 * Why FileCache reports a file: first seen, or its contents changed.
 */
namespace Aggregator.Agent.Core.Utilities
{
    public enum FileChangeReason
    {
        FileNew,
        ContentChange
    }
}
