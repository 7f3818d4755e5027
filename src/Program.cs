/*
 * Installs a ClickOnce application from the manifest URL given on the command line, sending
 * progress and errors either to the console or to up to two optional named pipes. Main connects
 * the pipes, fetches the manifest, checks requirements and then downloads. It blocks on a shared
 * reset event that each completion handler sets. Progress goes out as a four-byte integer per
 * report, and errors as a four-byte byte count followed by UTF-16 text.
 */
using System;
using System.Deployment.Application;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace InstallClickOnce
{
    class Program
    {
        private static string ProgressPipeName;
        private static string ErrorPipeName;
        /// <summary>
        /// Set by both completion handlers; Main waits on it twice, resetting it in between.
        /// </summary>
        private static ManualResetEvent Done;
        /// <summary>
        /// One-shot flag: while true, the next ReportProgress call is dropped and clears it, so the
        /// 100 sent on manifest success never reaches the output.
        /// </summary>
        private static bool IgnoreProgress;
        private static NamedPipeClientStream ProgressPipe;
        private static NamedPipeClientStream ErrorPipe;

        static void Main(string[] args)
        {
            try
            {
                // Only the URL is required; the two pipe names are optional.
                if (args.Length == 0 || args.Length > 3)
                {
                    throw new Exception("Usage: InstallClickOnce [MANIFEST_URL] [PIPE_PROGRESS] [PIPE_ERROR]");
                }

                var manifestUrl = new Uri(args[0]);
                // ElementAtOrDefault gives null for a missing argument, and a null or blank name
                // means that channel writes to the console instead.
                ProgressPipeName = args.ElementAtOrDefault(1);
                ErrorPipeName = args.ElementAtOrDefault(2);

                try
                {
                    // Write-only client end on the local machine; the receiving process must
                    // create the pipe server.
                    ProgressPipe = string.IsNullOrWhiteSpace(ProgressPipeName)
                        ? null
                        : new NamedPipeClientStream(
                            ".",
                            ProgressPipeName,
                            PipeDirection.Out,
                            PipeOptions.None,
                            TokenImpersonationLevel.Impersonation);

                    ErrorPipe = string.IsNullOrWhiteSpace(ErrorPipeName)
                        ? null
                        : new NamedPipeClientStream(
                            ".",
                            ErrorPipeName,
                            PipeDirection.Out,
                            PipeOptions.None,
                            TokenImpersonationLevel.Impersonation);

                    using (InPlaceHostingManager installer = new InPlaceHostingManager(manifestUrl, false))
                    {
                        // Connect with no timeout blocks until the server side of the pipe is
                        // available.
                        if (ProgressPipe != null)
                        {
                            ProgressPipe.Connect();
                        }
                        if (ErrorPipe != null)
                        {
                            ErrorPipe.Connect();
                        }

                        installer.GetManifestCompleted += Installer_GetManifestCompleted;
                        using (Done = new ManualResetEvent(false))
                        {
                            // Set before the request so the manifest handler's success report is
                            // swallowed.
                            IgnoreProgress = true;
                            installer.GetManifestAsync();
                            // Returns once Installer_GetManifestCompleted has reported and
                            // signaled.
                            Done.WaitOne();

                            // Rearms the event so the next wait blocks until the download handler
                            // runs.
                            Done.Reset();
                            // This throws when the requirements are not met, and the catch below
                            // reports that as an error instead of downloading.
                            installer.AssertApplicationRequirements(true);
                            // Handlers are attached only after the requirement check, so nothing
                            // is reported for a rejected application.
                            installer.DownloadProgressChanged += Installer_DownloadProgressChanged;
                            installer.DownloadApplicationCompleted += Installer_DownloadApplicationCompleted;
                            installer.DownloadApplicationAsync();
                            Done.WaitOne();
                        }

                        if (ProgressPipe != null)
                        {
                            ProgressPipe.Close();
                        }
                        if (ErrorPipe != null)
                        {
                            ErrorPipe.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reported here, while the error pipe is still open: the finally below
                    // disposes it before the outer catch would run.
                    ReportError(ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike, so both pipes are released.
                    if (ProgressPipe != null)
                    {
                        ProgressPipe.Dispose();
                    }
                    if (ErrorPipe != null)
                    {
                        ErrorPipe.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Usage and URI errors are thrown before the pipe names are read, so they go to
                // the console; this guard stops a failing write from escaping Main.
                try
                {
                    ReportError(ex.Message);
                }
                catch
                {
                    // Nothing we can do, just give up
                }
            }
        }

        private static void Installer_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ReportError(e.Error.Message);
            }
            else
            {
                // Sends the final 100 on success.
                ReportProgress(100);
            }

            Done.Set();
        }

        static void Installer_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ReportError(e.Error.Message);
            }
            else
            {
                // Dropped by ReportProgress because IgnoreProgress is still set at this point.
                ReportProgress(100);
            }

            Done.Set();
        }

        static void Installer_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Clamps the value so no report exceeds 100.
            ReportProgress(Math.Min(100, e.ProgressPercentage));
        }

        private static void ReportProgress(int percentage)
        {
            if (IgnoreProgress)
            {
                IgnoreProgress = false;
                return;
            }

            // Tests the name rather than the stream, matching how Main decided whether to create
            // the pipe.
            if (string.IsNullOrWhiteSpace(ProgressPipeName))
            {
                Console.WriteLine("{0}% done", percentage);
                return;
            }

            // For example, 42 becomes the bytes 2A 00 00 00 on a little-endian machine.
            var bytes = BitConverter.GetBytes(percentage);
            ProgressPipe.Write(bytes, 0, bytes.Length);
            ProgressPipe.Flush();
        }

        private static void ReportError(string message)
        {
            if (string.IsNullOrWhiteSpace(ErrorPipeName))
            {
                Console.WriteLine(message);
                return;
            }

            // The prefix counts bytes, not characters: "Bad" encodes to 6 bytes, so 06 00 00 00
            // precedes it on a little-endian machine.
            var bytes = Encoding.Unicode.GetBytes(message);
            var lenBytes = BitConverter.GetBytes(bytes.Length);
            ErrorPipe.Write(lenBytes, 0, lenBytes.Length);
            ErrorPipe.Write(bytes, 0, bytes.Length);
            ErrorPipe.Flush();
        }
    }
}
