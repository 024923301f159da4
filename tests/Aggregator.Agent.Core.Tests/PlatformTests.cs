/*
 * Checks Wintrust signature results on a text file, an unsigned copy of a library and a copy
 * signed with a fresh self-signed certificate, and checks that Utilities.ExecuteCommand runs a
 * shell command line. Signing relies on the openssl and osslsigncode tools found on PATH, run
 * through the Run helper.
 */
using Aggregator.Agent.Core.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// Runs a tool to its end and fails the test on a nonzero exit code, putting the tool's
        /// standard error in the message.
        /// </summary>
        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + ": " + process.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void SignaturesAreToldApart()
        {
            var wintrust = new Wintrust();
            using (var folder = new TestFolder())
            {
                var text = folder.Write("notes.txt", "not an image");
                var unsigned = Path.Combine(folder.Path, "unsigned.dll");
                // A copy of the library assembly serves as a valid image that has no signature.
                File.Copy(typeof(Wintrust).Assembly.Location, unsigned);
                var signed = Path.Combine(folder.Path, "signed.dll");
                var key = Path.Combine(folder.Path, "key.pem");
                var cert = Path.Combine(folder.Path, "cert.pem");
                // -nodes leaves the key without a passphrase so osslsigncode can read it; the
                // certificate lasts one day.
                Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {key} -out {cert} -days 1 -subj /CN=agent-test");
                Run("osslsigncode", $"sign -certs {cert} -key {key} -in {unsigned} -out {signed}");

                // Plain text gives SubjectFormUnknown, the unsigned image FileNotSigned, and the
                // signed image Success even though its certificate is self-signed.
                Assert.Equal(Wintrust.WinVerifyTrustResult.SubjectFormUnknown, wintrust.CheckSignature(text));
                Assert.Equal(Wintrust.WinVerifyTrustResult.FileNotSigned, wintrust.CheckSignature(unsigned));
                Assert.Equal(Wintrust.WinVerifyTrustResult.Success, wintrust.CheckSignature(signed));
                Assert.True(wintrust.VerifyEmbeddedSignature(signed));
                Assert.False(wintrust.VerifyEmbeddedSignature(unsigned));
                // A missing file raises ArgumentException; a null path raises
                // ArgumentNullException.
                Assert.Throws<ArgumentException>(() => wintrust.CheckSignature(Path.Combine(folder.Path, "missing.dll")));
                Assert.Throws<ArgumentNullException>(() => wintrust.CheckSignature(null));
            }
        }

        [Fact]
        public void CommandLineRunsWithoutWaiting()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // The repository folder goes ahead of the existing PATH, so its commands are found
            // before the system's.
            Environment.SetEnvironmentVariable("PATH", TestFolder.Repo("stubs/cmd") + Path.PathSeparator + path);
            using (var folder = new TestFolder())
            {
                var output = Path.Combine(folder.Path, "out.txt");
                // The redirection is handled by the command interpreter that ExecuteCommand
                // starts, not by this process.
                Utilities.Utilities.ExecuteCommand($"echo ran > {output}");
                // The command may still be running when ExecuteCommand returns, so this polls up
                // to 100 times at 50 ms for the output file.
                for (int i = 0; i < 100 && !File.Exists(output); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.Equal("ran", File.ReadAllText(output).Trim());
            }
        }
    }
}
