/*
 * Outcomes of ComponentUpdateInfo.Check; there, None is never returned.
 */
namespace Aggregator.Agent.Core.ComponentModel {
    public enum ComponentInfoCompareResult {
        None = 0,
        Success,
        InvalidTargetFile,
        HashMismatch,
        FileSizeMismatch
    }
}
