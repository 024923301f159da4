/*
 * Turns string-keyed settings dictionaries into typed JMX monitoring settings. JmxProviderConfig
 * checks and reads one connection: host, port, credentials and optional SSL trust store.
 * JmxConfiguration reads server-wide options with defaults and indexes one provider per instance
 * dictionary by its host:port key. FromJmxConfig covers the single-instance case by using the same
 * dictionary for both roles. JmxServerException carries errors as a message only.
 */
using Aggregator.Agent.Core.Extensions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Aggregator.Agent.Core.Utilities
{
    public class JmxProviderConfig
    {
        public string Host { get; }
        public int Port { get; }
        public string Uname { get; }
        public string Password { get; }
        public string ProviderKey { get; }
        
        public bool IsSecure { get; }
        public string TrustStore { get; }
        public string TrustStorePassword { get; }
        public string TrustStoreType { get; }

        /// <summary>
        /// These keys must be present, but their values are not checked here.
        /// </summary>
        private static readonly string[] RequiredKeys = new string[] {
            "username", "password", "host", "port"
        };

        public JmxProviderConfig(Dictionary<string, string> config)
        {
            foreach (var key in RequiredKeys)
            {
                if (!config.ContainsKey(key))
                {
                    // The single string argument of ArgumentNullException is the parameter name,
                    // so this text ends up in ParamName.
                    throw new ArgumentNullException($"JMX provider requires key {key}");
                }
            }

            Host = config.Get<string>("host");
            Port = config.Get<int>("port");
            // For example, host "db01" with port 9010 gives the key "db01:9010".
            ProviderKey = $"{Host}:{Port}";

            Uname = config.Get<string>("username");
            Password = config.Get<string>("password");

            // The trust-store settings are read only when useSSL is set. TrustStoreType is never
            // assigned here and stays null.
            IsSecure = config.Get("useSSL", false);
            if (IsSecure)
            {
                TrustStore = config.Get<string>("trustStore", null);
                TrustStorePassword = config.Get<string>("trustStorePassword", null);
            }
        }
    }

    public class JmxConfiguration
    {
        
        public Dictionary<string, JmxProviderConfig> Configs { get; }
        
        public int Port { get; }

        public string JavaPath { get; }
        public int ProcessWaitTimeout { get; }

        public JmxQueryMode Mode { get; }

        public int ChannelBufferSize { get; }

        public bool EnableLogging { get; }

        public string LogsPath { get; }

        public int SocketTimeout { get; }

        public int AccessCount { get; }

        public static JmxConfiguration FromJmxConfig(Dictionary<string, string> config)
        {
            return new JmxConfiguration(config, new List<Dictionary<string, string>>()
            {
                config
            });
        }

        public JmxConfiguration(Dictionary<string, string> config, List<Dictionary<string, string>> instances)
        {
            // Each server-wide option falls back to the default shown when its key is absent.
            Port = config.Get("serverPort", 8989);
            JavaPath = config.Get<string>("jvm_path", null);
            Configs = new Dictionary<string, JmxProviderConfig>();
            foreach (var instance in instances)
            {
                var providerConfig = new JmxProviderConfig(instance);
                // Instances that share a host and port overwrite each other, and the last one
                // wins.
                Configs[providerConfig.ProviderKey] = providerConfig;
            }
            
            ProcessWaitTimeout = config.Get("ProcessWaitTimeout", 4000);
            Mode = config.Get("Mode", JmxQueryMode.Server);

            ChannelBufferSize = config.Get("channelBufferSize", 1024);

            EnableLogging = config.Get("serverLogging", false);

            // Logs go to a "logs" folder next to the directory that holds JmxServer's assembly.
            // For example, an assembly in ...\agent\bin gives ...\agent\logs.
            var info = new DirectoryInfo(Path.GetDirectoryName(typeof(JmxServer).Assembly.Location));
            LogsPath = Path.Combine(info.Parent.FullName, "logs");

            SocketTimeout = config.Get("socketTimeout", 2500);
            AccessCount = config.Get("socketCount", 5);
        }
    }

    public sealed class JmxServerException : Exception
    {
        public JmxServerException(string msg) : base(msg)
        {
        }
        /// <summary>
        /// Only the message is kept; the inner exception and its stack trace are not passed on.
        /// </summary>
        public JmxServerException(Exception exception) : base(exception.Message)
        {
        }
    }
}
