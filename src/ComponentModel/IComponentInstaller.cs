namespace Aggregator.Agent.Core.ComponentModel
{
    using System.Collections.Generic;

    /// <summary>
    /// Install and uninstall hooks, each returning a list of strings.
    /// </summary>
    public interface IComponentInstaller {
        List<string> OnUninstall();
        List<string> OnInstall();
    }
}
