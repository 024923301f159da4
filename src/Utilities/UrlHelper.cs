using System;
using System.Linq;

namespace Aggregator.Agent.Core.Utilities
{
    /// <summary>
    /// Transforms url from agent deployment to a complete url meaningful for an agent
    /// Examples:
    /// http://127.0.0.1:12345/v2 => http://127.0.0.1:12345/v2
    /// 127.0.0.1:12345/v2 => http://127.0.0.1:12345/v2    
    /// 192.168.1.1:4567 => http://192.168.1.1:4567/v2
    /// 192.168.1.2:8443/v2 => https://192.168.1.2:8443/v2
    /// </summary>
    public static class UrlHelper
    {
        /// <summary>
        /// Randomizes list of urls by including version specified .. or default version if not specified 
        /// </summary>
        /// <param name="urls"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static string [] Randomize (string [] urls, string version="/v2")
        {
            var random = new Random();

            return urls.Select(s => Transform(s, version)).OrderBy(u => random.Next()).ToArray();
        }
        /// <summary>
        /// Transforms url value provided by the deployer of the agent to a complete url with appropriately selected version
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        public static string Transform(string u, string version="/v2")
        {
            var original = u.Trim().Trim('/').ToLower();

            if ((original.IndexOf("http://", StringComparison.Ordinal) != 0) && (original.IndexOf("https://", StringComparison.Ordinal) != 0))
            {
                var index = original.IndexOf(":", StringComparison.Ordinal);
                
                if (index != -1)
                {
                    int port = int.Parse(original.Split(':').Last().Split('/').First());

                    if ((port == 443) || (port == 8443))
                    {
                        original = "https://" + original;
                    }
                    else
                    {
                        original = "http://" + original;
                    }
                }
                else
                {
                    original = "https://" + original;
                }
            }

            var vindex = original.IndexOf("/v", original.IndexOf("://", StringComparison.Ordinal) + 3, StringComparison.Ordinal);

            if (vindex == -1)
            {
                original += version;
            }

            return original;
        }
    }
}
