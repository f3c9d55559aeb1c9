/*
 * Starts an external program with no window, waits for it on a thread-pool thread and returns its
 * exit code, logging each stage through log4net. Each argument is quoted and escaped so the child
 * sees it exactly as passed. A cancellation token can either kill the process or send a newline to
 * its redirected standard input. With None, the token is ignored. ScheduleCancelOnRead cancels a
 * token source once a one-byte read from a stream completes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeTor.Diagnostics
{
    public static class Process
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public enum ProcessCancellationMechanism
        {
            None,
            Kill,
            Newline
        }

        public static async Task<int> RunAsync(string exe, string workingDir, CancellationToken cancel, ProcessCancellationMechanism cancelMechanism, params string[] args)
        {
            string exeName = System.IO.Path.GetFileName(exe);
            var startInfo = new System.Diagnostics.ProcessStartInfo(exe, GenerateCommandLine(args))
            {
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            if (cancelMechanism == ProcessCancellationMechanism.Newline)
            {
                // StandardInput can only be written when input is redirected, so this must be set
                // before the process starts.
                startInfo.RedirectStandardInput = true;
            }

            log.Debug(String.Join("\r\n", new String[] {
                "Run(" + exeName + ") Starting process:",
                "  exe: " + exe,
                "  args: " + startInfo.Arguments,
                "  working: " + workingDir,
                "  cancelable: " + (cancel == CancellationToken.None ? "no token" : cancelMechanism.ToString())
            }));

            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                int pid = process.Id;
                log.Debug(String.Format("Run({0}) Process started with pid {1}", exeName, pid));

                // The registration is disposed once the process has exited, so a later cancel
                // does not reach the finished process.
                CancellationTokenRegistration registration = new CancellationTokenRegistration();
                // With None, the registration stays default, and disposing it does nothing.
                switch (cancelMechanism)
                {
                    case ProcessCancellationMechanism.Kill:
                        registration = cancel.Register(() => process.Kill());
                        break;

                    case ProcessCancellationMechanism.Newline:
                        registration = cancel.Register(() => process.StandardInput.WriteLine());
                        break;
                }

                log.Debug(String.Format("Run({0}) Waiting for process {1} to exit", exeName, pid));
                // WaitForExit blocks, so it runs on the pool, leaving the caller's thread free
                // while awaiting.
                await Task.Run(() => process.WaitForExit());
                registration.Dispose();
                int code = process.ExitCode;
                log.Debug(String.Format("Run({0}) Process {1} finished with exit code {2}", exeName, pid, code));
                return code;
            }
        }

        public static string GenerateCommandLine(string [] args)
        {
            // A null array yields null; an empty array yields an empty string.
            if (args == null)
            {
                return null;
            }

            return String.Join(" ", args.Select(x => QuoteCmdLineParam(x)));
        }

        public static string QuoteCmdLineParam(string arg)
        {
            // Doubles backslashes that precede a quote and escapes the quote: a\"b becomes a\\\"b.
            // The second replace doubles trailing backslashes so they do not escape the closing
            // quote: c:\dir\ becomes "c:\dir\\". An empty argument becomes "".
            string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(escaped, @"(\\+)$", @"$1$1") + "\"";
        }

        /// <summary>
        /// This is a hack to let us use a newline to asynchronously cancel the result of the ReadLineAsync.
        /// </summary>
        public static void ScheduleCancelOnRead(System.IO.Stream stream, CancellationTokenSource cts)
        {
            byte[] buffer = new byte[1];
            // The continuation runs however the read ends (completed, faulted or canceled), and
            // the byte read is consumed from the stream.
            stream.ReadAsync(buffer, 0, 1).ContinueWith(x => cts.Cancel());
        }
    }
}
