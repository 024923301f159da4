/*
 * Posts JSON to the aggregator. Each configured URL is tried in turn, as URL/endpoint, until one
 * answers; every failed attempt is sent to the request's error sink. When no URL answers the
 * response is not Ok.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Aggregator.Agent.Core.Services
{
    public class BasicAggregatorService
    {
        private readonly BasicAggregatorConfig config;

        public BasicAggregatorService(BasicAggregatorConfig config)
        {
            this.config = config;
        }

        public AggregatorResponse Post(AggregatorRequest request, string body)
        {
            // The body is encoded once and sent unchanged to every URL. ContentLength counts these
            // UTF-8 bytes, not the string's characters.
            var bytes = Encoding.UTF8.GetBytes(body);
            // URLs are tried in the order the config gives them, and the first response ends the
            // loop. An empty list skips the loop and gives a response that is not Ok.
            foreach (var url in config.AggregatorUrls)
            {
                try
                {
                    var httpRequest = (HttpWebRequest)WebRequest.Create(url + "/" + request.Endpoint.TrimStart('/'));
                    httpRequest.Method = "POST";
                    httpRequest.ContentType = "application/json";
                    httpRequest.ContentLength = bytes.Length;
                    httpRequest.Timeout = request.Timeout;
                    if (!config.ValidateCerts)
                    {
                        httpRequest.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    }

                    using (var requestStream = httpRequest.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }

                    // GetResponse throws WebException on an error status code. The catch then
                    // reports that URL and moves on to the next one.
                    using (var response = httpRequest.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return new AggregatorResponse { Ok = true, Content = reader.ReadToEnd() };
                    }
                }
                catch (Exception ex)
                {
                    // The failure is reported and the loop goes on, so only the last URL's failure
                    // ends the call.
                    request.ErrorSink.Send("{0} request to {1} failed: {2}", request.Endpoint, url, ex.Message);
                }
            }

            return new AggregatorResponse { Ok = false };
        }
    }
}
