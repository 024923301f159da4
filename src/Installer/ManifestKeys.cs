namespace Aggregator.Agent.Core.Installer
{
    /// <summary>
    /// Key names for the server key, customer key and aggregator URL values.
    /// </summary>
    public static class ManifestKeys
    {
        public const string ServerKey = "server_key";
        public const string CustomerKey = "customer_key";
        public const string AggUrl = "aggregator_url";
    }
}
