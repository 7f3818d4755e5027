using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace InstallClickOnce.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InstallReportsProgressOnConsole()
        {
            // The manifest's own 100 is dropped; the last 100 is the finished download.
            Assert.Equal(new[] { "50% done", "100% done", "100% done" }, Run(WriteManifests(true)));
            var installed = Path.Combine(folder, "Apps", "Demo.application");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(installed, "Demo.exe")));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(installed, "data", "b.bin")));
        }

        [Fact]
        public async Task InstallReportsProgressOnPipes()
        {
            var progress = Listen(out var progressName);
            var errors = Listen(out var errorName);
            Assert.Empty(Run(WriteManifests(true), progressName, errorName));
            var bytes = await progress;
            Assert.Equal(new[] { 50, 100, 100 }, Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt32(bytes, i * 4)));
            Assert.Empty(await errors);
        }

        [Fact]
        public async Task ErrorsAreReported()
        {
            Assert.Equal(new[] { "Usage: InstallClickOnce [MANIFEST_URL] [PIPE_PROGRESS] [PIPE_ERROR]" }, Run());

            // A missing file stops the download, so no 100 follows its error. Blank pipe names
            // fall back to the console.
            var url = WriteManifests(false);
            foreach (var lines in new[] { Run(url), Run(url, " ", " ") })
            {
                Assert.Equal(2, lines.Length);
                Assert.Equal("50% done", lines[0]);
                Assert.Contains("b.bin", lines[1]);
            }

            // The error pipe gets each message framed as its length and UTF-16 text: the unread
            // manifest, then the failed requirements check.
            var errors = Listen(out var errorName);
            Run(new Uri(Path.Combine(folder, "missing.application")).AbsoluteUri, "", errorName);
            var bytes = await errors;
            var first = BitConverter.ToInt32(bytes, 0);
            Assert.Contains("missing.application", Encoding.Unicode.GetString(bytes, 4, first));
            Assert.Equal(bytes.Length - first - 8, BitConverter.ToInt32(bytes, first + 4));
            Assert.Contains("requirements", Encoding.Unicode.GetString(bytes, first + 8, bytes.Length - first - 8));
        }

        // The deployment manifest names an application manifest in a subfolder, which lists
        // Demo.exe as an install dependency and data\b.bin as a file.
        private string WriteManifests(bool secondFileExists)
        {
            Directory.CreateDirectory(Path.Combine(folder, "App", "data"));
            File.WriteAllText(
                Path.Combine(folder, "demo.application"),
                "<assembly xmlns='urn:schemas-microsoft-com:asm.v1'><assemblyIdentity name='Demo.application'/>"
                + "<dependency><dependentAssembly codebase='App\\Demo.exe.manifest'/></dependency></assembly>");
            File.WriteAllText(
                Path.Combine(folder, "App", "Demo.exe.manifest"),
                "<assembly xmlns:v2='urn:schemas-microsoft-com:asm.v2'><v2:dependency>"
                + "<v2:dependentAssembly dependencyType='install' codebase='Demo.exe'/></v2:dependency>"
                + "<file name='data\\b.bin'/></assembly>");
            File.WriteAllBytes(Path.Combine(folder, "App", "Demo.exe"), new byte[] { 1, 2, 3 });
            if (secondFileExists)
            {
                File.WriteAllBytes(Path.Combine(folder, "App", "data", "b.bin"), new byte[] { 4, 5 });
            }
            return new Uri(Path.Combine(folder, "demo.application")).AbsoluteUri;
        }

        // Runs the built program as a caller does, installing under the test's folder.
        private string[] Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "InstallClickOnce.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["XDG_DATA_HOME"] = folder;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // Listens on a new pipe, as the calling program does, and gives all it receives.
        private static Task<byte[]> Listen(out string name)
        {
            name = "t" + Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(name, PipeDirection.In);
            return Task.Run(() =>
            {
                using (pipe)
                {
                    pipe.WaitForConnection();
                    var memory = new MemoryStream();
                    pipe.CopyTo(memory);
                    return memory.ToArray();
                }
            });
        }
    }
}
