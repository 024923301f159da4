/*
 * Runs the installer's handshake with the aggregator service and returns what it learned as
 * FoundServer, ServerKey and Error. Handshake builds a JSON body from the host name, IP addresses,
 * the agent version and the manifest properties, and posts it through CommunicateAggregator. A
 * null response covers unreachable hosts, non-OK replies and unparsable bodies, and gives
 * FoundServer "false", an empty ServerKey and a null Error. ErrorSink routes the aggregator
 * service's error messages into the install log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.IO;

namespace Aggregator.Agent.Core.Installer
{
    public class HandshakeService
    {
        public NameValueCollection Handshake(AbstractInstallLog log, HandshakeRequest request, Dictionary<string, string> manifestProperties)
        {
            var parameters = new Dictionary<string, object>
            {
                {"hostname", request.Hostname},
                {"ips", request.IPAddresses}
            };

            // The "agent" entry and blank values are skipped. "attributes" holds JSON text and is
            // sent as a nested object; invalid JSON there throws out of Handshake.
            foreach (var item in manifestProperties)
            {
                if (item.Key == "agent")
                    continue;

                if (item.Key == "attributes" && !string.IsNullOrWhiteSpace(item.Value))
                {
                    parameters["attributes"] = JsonConvert.DeserializeObject<Dictionary<string, string>>(manifestProperties["attributes"]);
                }
                else if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    parameters[item.Key] = item.Value;
                }
            }

            log.Log("Verifying connectivity to the aggregator.");
            // Set after the manifest loop, so it replaces any agent_version value that came from
            // the manifest.
            parameters["agent_version"] = request.AgentVersion;
            var response = CommunicateAggregator(log, request.RequestUrls, "handshake", "POST", parameters);
            // The JObject indexer gives null for a missing property, so each field falls back on
            // its own: error to null, found_server to "false", server_key to an empty string.
            var error = response != null && response["error"] != null ? response["error"].ToString() : null;
            var foundServer = response != null && response["found_server"] != null ? response["found_server"].ToString() : "false";
            var serverKey = response != null && response["server_key"] != null ? response["server_key"].ToString() : "";
            // A non-empty server key is what counts as confirmed connectivity; in every other case
            // the raw values are logged for troubleshooting.
            if (response != null && !string.IsNullOrEmpty(serverKey))
            {
                log.Log("Connectivity to the aggregator confirmed.");
            }
            else
            {
                log.Log("Handshake service - FoundServer -> {0}, ServerKey -> {1} Error ->{2} ", foundServer, serverKey, error);//For troubleshooting
            }
            return new NameValueCollection{
                {"FoundServer",foundServer},
                {"ServerKey",serverKey},
                {"Error",error}
            };
        }

        private JObject CommunicateAggregator(AbstractInstallLog log, IEnumerable<string> urls, string resource, string method,
            Dictionary<string, object> parameters = null)
        {
            // The aggregator service is given every URL together, with certificate validation on
            // and a 10-second request timeout. Every outcome that is not a parsed JSON object
            // returns null, which Handshake treats as a server that was not found.
            var aggregatorService = new BasicAggregatorService(new BasicAggregatorConfig(){AggregatorUrls=urls,ValidateCerts=true});
            var errorSink = new ErrorSink();
            errorSink.Log = log;
            var response = aggregatorService.Post(new AggregatorRequest(errorSink){Endpoint=resource,Timeout=10000}, JsonConvert.SerializeObject(parameters));
            if (response.Ok == false) {
                log.Log("Unable to verify connectivity to the aggregator. Please confirm the Local System user can access {0}."
                    + "The agent installation will continue", String.Join(",",urls));
                return null;//Treat as notfound
            }
            try
            {
                return JObject.Parse(response.Content);
            }catch(Exception ex)
            {
                log.Log("Could not parse aggregator reponse: {0}", ex.Message);
                return null;//Treat as not found
            }
        }

        /// <summary>
        /// Log must be assigned before Send is called, because both overloads write straight to it.
        /// </summary>
        private class ErrorSink : IErrorMessageSink
        {
            public void Send(string msg)
            {
                Log.Log(msg);
            }

            public void Send(string format, params object[] args)
            {
                Log.Log(format, args);
            }

            internal AbstractInstallLog Log { get; set; }
        }

        /// <summary>
        /// Tries each URL in turn and returns the first response that parses as JSON; after logging
        /// each failure it moves to the next URL, and returns null if every one fails. Leading
        /// slashes are trimmed from resource, so "/handshake" and "handshake" build the same
        /// address.
        /// </summary>
        private JObject CommunicateAggregator2(AbstractInstallLog log, IEnumerable<string> urls, string resource, string method,
            Dictionary<string, object> parameters = null)
        {
            foreach (var url in urls)
            {
                try
                {
                    //Hit & validate against the handshake service
                    log.Log("Connecting to the aggregator cloud service using {0} (protocol {1})", url, ServicePointManager.SecurityProtocol);
                    var httpRequest = WebRequest.Create(url + "/" + resource.TrimStart(new char[] { '/' }));
                    httpRequest.Method = method.ToUpper();
                    if (parameters != null)
                    {
                        var json = JsonConvert.SerializeObject(parameters);
                        // The body is ASCII-encoded, so non-ASCII characters in the JSON become
                        // '?'. ContentLength is set to the byte count before the request stream is
                        // opened.
                        var asciiBytes = Encoding.ASCII.GetBytes(json);
                        httpRequest.ContentLength = asciiBytes.Length;
                        httpRequest.ContentType = "application/json";
                        using (Stream requestStream = httpRequest.GetRequestStream())
                        {
                            requestStream.Write(asciiBytes, 0, asciiBytes.Length);
                        }
                    }
                    string response = null;
                    using (var responseReader = new StreamReader(httpRequest.GetResponse().GetResponseStream()))
                    {
                        response = responseReader.ReadToEnd();
                    }
                    return JObject.Parse(response);
                }
                catch (Exception ex)
                {
                    log.Log("Unable to verify connectivity to the aggregator." 
                        + "Please confirm the Local System user can access {0} on port 443." 
                        + "The agent installation will continue",url);
                    var logmsg = String.Format("{0} request failure = message {1}", resource, ex.Message);
                    if (ex.InnerException != null) logmsg = String.Format("{0} (extended error {1})", logmsg, ex.InnerException.Message);
                    log.Log(logmsg);
                }
            }
            //can't communicate to the agg
            return null;
        }
    }
}
