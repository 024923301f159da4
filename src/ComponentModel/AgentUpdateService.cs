/*
 * Update service contract and the outcomes one Update call can report; Success is zero and the
 * others follow in declared order.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    public enum AgentUpdateStatus
    {
        Success = 0,
        AggregatorCommFailure,
        InsufficientDiskSpace,
        NoUpdateAvailable,
        CreateDirectoryError,
        DownloadError,
        NoUpdateProgramFound,
        CopyFailure,
        ZipError,
        UpdateStartFailure,
        UpdateStarted,
        ProductUnsupported
    }

    public interface IAgentUpdateService
    {
        bool UpdateInProgress { get; }
        AgentUpdateStatus Update();
    }
}
