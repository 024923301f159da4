/*
 * A named command whose Process takes an optional argument and returns text.
 */
namespace Aggregator.Agent.Core.Commands
{
    public interface ICommand
    {
        string Process(string commandArg = null);
        string Name { get; }
    }
}
