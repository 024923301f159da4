using System;
using System.Net;
using System.IO;

namespace Aggregator.Agent.Core.Extensions
{
    public static class HttpWebRequestExtensions
    {
        /// <summary>
        /// A helper method used to invoke a HttpWebRequest and get the response as string
        /// </summary>
        /// <param name="request">The request to run</param>
        /// <param name="expectedResponse">The expected response status code</param>
        /// <param name="timeout">The timeout (defaults to 20 seconds)</param>
        /// <returns></returns>
        public static String GetStringResponse(this HttpWebRequest request, HttpStatusCode expectedResponse = HttpStatusCode.OK, int timeout=20000)
        {
            request.Timeout = timeout;
            using (var webResponse = (HttpWebResponse)request.GetResponse())
            {
                if (expectedResponse != webResponse.StatusCode)
                {
                    throw new Exception(String.Format("Unexpected response {0} received", webResponse.StatusCode));
                }

                using (var sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
