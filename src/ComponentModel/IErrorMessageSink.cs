namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// Accepts error messages as plain text or as a format with arguments.
    /// </summary>
    public interface IErrorMessageSink {
        void Send(string msg);
        void Send(string format, params object[] args);
    }
}
