/*
 * Drives a Java helper process that reads JMX values. The constructor builds the jar's argument
 * string, finds java.exe and test-starts it. In server mode Start keeps one JVM listening on a
 * local port, SendConfig registers a provider with it, and GetBeanValue, IsAlive and Stop each
 * talk to it through a short text exchange on a new TCP connection. In Jvm mode GetBeanValue
 * instead starts a fresh JVM per query and reads its standard output, while Start, Stop and
 * IsAlive do nothing and report success. Replies have the form TYPE:value, where ACK marks
 * success.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;

namespace Aggregator.Agent.Core.Utilities
{
    public class JmxServer: IDisposable
    {
        /// <summary>
        /// Start and Stop lock this so that the process handle and Running change together.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly JmxConfiguration configuration;
        private readonly string javaExe;
        /// <summary>
        /// Set by the constructor's test start of java; when it is false, javaExe has also been
        /// cleared.
        /// </summary>
        private readonly bool javaOk;
        /// <summary>
        /// Shared prefix for both the server launch and each per-query launch in GetFromJvm.
        /// </summary>
        private readonly string jvmArguments;
        /// <summary>
        /// Counts free socket slots, so at most AccessCount SendReceive calls run at once.
        /// </summary>
        private readonly Semaphore socketSemaphore;
        /// <summary>
        /// Non-null only in server mode, between Start and Stop.
        /// </summary>
        private Process jvmProcess;
        private bool disposed;

        /// <summary>
        /// Finalize object
        /// </summary>
        ~JmxServer()
        {
            // Runs the same teardown as Dispose, which sends quit only if a server process exists.
            Dispose();
        }

        /// <summary>
        /// Constructor. Copies configuratio nfrom agent. 
        /// </summary>
        /// <param name="config"></param>
        public JmxServer(JmxConfiguration config)
        {
            var sb = new StringBuilder();
            configuration = config;

            // With Port 9000, LogsPath C:\logs and EnableLogging true this gives -jar
            // branenor-jmx.jar -serverPort 9000 -logsPath "C:\logs" -logging True, since the bool
            // formats as True.
            sb.Append("-jar branenor-jmx.jar ");
            sb.AppendFormat("-serverPort {0} ", config.Port);
            sb.AppendFormat("-logsPath \"{0}\" ", config.LogsPath);
            sb.AppendFormat("-logging {0} ", config.EnableLogging);

            // Created with no free slots, so no socket exchange can start until the release at the
            // end of the constructor; AccessCount must be at least 1 or this throws.
            socketSemaphore = new Semaphore(0, config.AccessCount);
            jvmArguments = sb.ToString();

            try
            {
                if (!String.IsNullOrEmpty(config.JavaPath))
                {
                    // A configured JavaPath has its forward slashes turned into the platform
                    // separator before java.exe is appended.
                    javaExe = Path.Combine(config.JavaPath.Replace('/', Path.DirectorySeparatorChar), "java.exe");
                }
                else
                {
                    // Otherwise the first ;-separated PATH entry that holds java.exe wins, with
                    // doubled backslashes collapsed; if none does, javaExe is null and the test
                    // start below fails.
                    javaExe = Environment.GetEnvironmentVariable("PATH")
                        .Split(';')
                        .Select(p => Path.Combine(p.Trim().Replace("\\\\", "\\"), "java.exe"))
                        .Where(j => File.Exists(j))
                        .FirstOrDefault();
                }

                // Test start: java runs with no arguments and is waited for. Any exception from
                // finding or starting it lands in the catch and marks java unusable, which makes
                // CanRun false.
                using (var p = new Process())
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = javaExe;
                    p.Start();
                    p.WaitForExit();
                    javaOk = true;
                }
            }
            catch
            {
                javaOk = false;
                javaExe = null;
            }

            // Opens every slot now that construction is done.
            socketSemaphore.Release(config.AccessCount);
        }

        /// <summary>
        /// Stops JVM
        /// </summary>
        public void Dispose()
        {
            // Makes repeat calls no-ops.
            if (disposed)
                return;

            // Passes false, so disposal sends quit without waiting up to 500 ms for the JVM or
            // killing it.
            Stop(false);
            socketSemaphore.Close();
            disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Indicates if JMX Server is running
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// Indicates if server can be started
        /// </summary>
        public bool CanRun
        {
            get
            {
                // The constructor always builds jvmArguments non-empty, so this follows javaOk.
                return javaOk && (!string.IsNullOrEmpty(jvmArguments));
            }
        }
        /// <summary>
        /// Returns value from the server
        /// </summary>
        /// <param name="bean"></param>
        /// <returns></returns>
        public float? GetBeanValue(string bean, JmxProviderConfig config)
        {
            // Example: provider key p1 and bean b1 give query -provider p1 -bean b1.
            var query = string.Format("query -provider {0} -bean {1}", config.ProviderKey, bean);

            // Server mode sends the query over the socket; Jvm mode passes it to a one-off JVM.
            var response = (JmxQueryMode.Server == configuration.Mode) ? SendReceive(query) : GetFromJvm(query);

            if (string.IsNullOrEmpty(response))
            {
                throw new JmxServerException("Received no response from server");
            }

            // Splits at the first colon: ACK:12.5 returns 12.5, any other type throws with the
            // text after the colon, and a reply without a colon throws.
            var separator = response.IndexOf(":");

            if (-1 == separator)
            {
                throw new JmxServerException(string.Format("Unable to parse response '{0}' for metric", response));
            }

            var type = response.Substring(0, separator);
            var resultString = response.Substring(separator + 1);

            if (!("ACK".Equals(type, StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new JmxServerException(string.IsNullOrEmpty(resultString) ? "Unknown server error" : resultString);
            }

            float result;

            // Invariant culture makes 12.5 parse the same under every machine locale.
            if (float.TryParse(resultString, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            throw new JmxServerException(string.Format("Unable to parse '{0}' as float", resultString));
        }

        /// <summary>
        /// Tests if JMX server is live
        /// </summary>
        /// <returns></returns>
        public bool IsAlive()
        {
            // No long-lived server exists in Jvm mode, so it is reported live.
            if (JmxQueryMode.Jvm == configuration.Mode)
            {
                return true;
            }

            try
            {
                // Only an exact ACK, in any letter case, counts; socket errors and timeouts give
                // false.
                var result = SendReceive("test_com");
                return (result != null) && ("ACK".Equals(result, StringComparison.CurrentCultureIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends configuration command to the JMX server
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool SendConfig(JmxProviderConfig config)
        {
            var sb = new StringBuilder();
            // The provider key, credentials, host and port are always sent; SSL settings follow
            // only for secure providers, and each trust-store flag only when it is set.
            sb.AppendFormat("config -name {0} ", config.ProviderKey);
            sb.AppendFormat("-cred {0}:{1} ", config.Uname, config.Password);
            sb.AppendFormat("-host {0} -port {1} ", config.Host, config.Port);

            if (config.IsSecure)
            {
                sb.AppendFormat("-useSsl true ");

                if (!string.IsNullOrEmpty(config.TrustStore))
                {
                    sb.AppendFormat("-trustStore \"{0}\" ", config.TrustStore);
                }

                if (!string.IsNullOrEmpty(config.TrustStorePassword))
                {
                    sb.AppendFormat("-trustStorePassword {0} ", config.TrustStorePassword);
                }
            }

            var result = SendReceive(sb.ToString());

            // Unlike IsAlive, this does not catch exceptions from SendReceive, so they reach the
            // caller.
            return (result != null) && ("ack" == result.ToLower());
        }

        /// <summary>
        /// Stops JMX server
        /// </summary>
        public bool Stop(bool join=true)
        {
            // Jvm mode has no server process to stop.
            if (JmxQueryMode.Jvm == configuration.Mode)
            {
                return true;
            }

            lock (stateLock)
            {
                // False means no server was started or it was already stopped.
                if (jvmProcess == null)
                {
                    return false;
                }

                try
                {
                    // Asks the server over the socket to exit.
                    SendReceive("quit");

                    // With join, waits up to 500 ms for exit and then kills the process; Dispose
                    // passes false and skips both.
                    if (join && (!jvmProcess.WaitForExit(500)))
                    {
                        try { jvmProcess.Kill(); }  catch {}
                    }

                    Running = false;
                    jvmProcess.Dispose();
                    jvmProcess = null;

                    return true;
                }
                catch
                {
                    // The server could not be told to quit: end it, so it is not left running.
                    try { jvmProcess.Kill(); }  catch {}
                    Running = false;
                    jvmProcess.Dispose();
                    jvmProcess = null;
                    return false;
                }
            }
        }
        /// <summary>
        /// Starts JMX server is JMX server is not yet started
        /// </summary>
        public bool Start()
        {
            if (JmxQueryMode.Jvm == configuration.Mode)
            {
                return true;
            }

            lock (stateLock)
            {
                // Calling Start while the server is running is a no-op that reports success.
                if (Running)
                {
                    return true;
                }

                if (!CanRun)
                {
                    return false;
                }

                // Creates a new Process for each launch, because Stop disposes the previous one.
                jvmProcess = new Process();

                jvmProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = javaExe,
                    Arguments = jvmArguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                jvmProcess.Start();
                Running = true;

                return Running;
            }
        }

        /// <summary>
        /// Sends a request to remote server 
        /// </summary>
        string SendReceive(string command)
        {
            string result = null;

            try
            {
                // Blocks until a slot is free; the finally returns it even when the connection or
                // read fails.
                socketSemaphore.WaitOne();

                Byte[] readBytes = new Byte[configuration.ChannelBufferSize];

                // Each command uses its own connection to the local server port.
                using (var tcpClient = new TcpClient("localhost", configuration.Port))
                {
                    var ns = tcpClient.GetStream();
                    // A read that waits longer than SocketTimeout ms throws instead of blocking.
                    ns.ReadTimeout = configuration.SocketTimeout;
                    var commandBytes = Encoding.ASCII.GetBytes(command);

                    ns.Write(commandBytes, 0, commandBytes.Length);

                    // Makes a single Read, so the reply is whatever arrives in that read, at most
                    // ChannelBufferSize bytes; zero bytes leave the result null.
                    int readMessageLength = ns.Read(readBytes, 0, readBytes.Length);

                    if (readMessageLength > 0)
                    {
                        result = Encoding.ASCII.GetString(readBytes, 0, readMessageLength);
                    }

                    return result;
                }
            }
            finally
            {
                socketSemaphore.Release();
            }
        }

        /// <summary>
        /// Gets value directly from jvm 
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        private string GetFromJvm(string option)
        {
            // The query follows -bean after the jar's own arguments, e.g. ... -logging True  -bean
            // query -provider p1 -bean b1.
            var pargs = string.Format("{0} -bean {1}", jvmArguments, option);

            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = javaExe,
                    Arguments = pargs,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                p.Start();
                // Both pipes are read while the JVM runs, so that it never blocks on a full one.
                p.BeginErrorReadLine();
                var output = p.StandardOutput.ReadToEndAsync();

                // Waits ProcessWaitTimeout ms and kills the JVM if it is still running.
                if (!p.WaitForExit(configuration.ProcessWaitTimeout))
                {
                    p.Kill();
                }

                // Blocks until standard output closes, which the exit or kill brings about; an
                // empty result makes GetBeanValue throw.
                return output.Result;
            }
        }
    }
}
