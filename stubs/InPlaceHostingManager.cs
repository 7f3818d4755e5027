// Stand-in for .NET Framework's ClickOnce API (System.Deployment.Application), which .NET on Linux
// lacks. Only what Program.cs calls: it reads the deployment manifest and the application manifest
// that it names, then downloads the files that one lists into the install folder.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;

namespace System.Deployment.Application
{
    public class InPlaceHostingManager : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly Uri deploymentManifest;
        private Uri applicationManifest;
        private XDocument application;
        private string installFolder;

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        /// <summary>
        /// The launchInHostProcess argument is ignored in this stub; the public class uses it to
        /// decide whether the application runs inside its host process.
        /// </summary>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            this.deploymentManifest = deploymentManifest;
        }

        public void GetManifestAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Handlers run outside Try, so what they throw stays uncaught, as with any event.
                var error = Try(() =>
                {
                    var deployment = Load(deploymentManifest);
                    // This stub installs into a folder named after the deployment identity, unlike
                    // ClickOnce, which keeps installed applications in its own store.
                    installFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Apps",
                        Attribute(Find(deployment, "assemblyIdentity"), "name"));
                    var codebase = Attribute(Find(deployment, "dependentAssembly"), "codebase");
                    applicationManifest = new Uri(deploymentManifest, codebase.Replace('\\', '/'));
                    application = Load(applicationManifest);
                });
                GetManifestCompleted?.Invoke(this, new GetManifestCompletedEventArgs(error));
            });
        }

        /// <summary>
        /// This stub ignores grantApplicationTrust and checks no platform or trust requirement,
        /// only that the manifests were read.
        /// </summary>
        public void AssertApplicationRequirements(bool grantApplicationTrust)
        {
            if (application == null)
            {
                throw new InvalidOperationException("The application requirements cannot be checked: the manifests were not read.");
            }
        }

        public void DownloadApplicationAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Files are written as fetched; unlike ClickOnce, this stub checks no hash or
                // signature.
                var paths = application.Descendants()
                    .Where(e => e.Name.LocalName == "dependentAssembly" && Attribute(e, "dependencyType") == "install")
                    .Select(e => Attribute(e, "codebase"))
                    .Concat(application.Descendants().Where(e => e.Name.LocalName == "file").Select(e => Attribute(e, "name")))
                    // A backslash in a manifest's path separates folders.
                    .Select(path => path.Replace('\\', '/'))
                    .ToList();
                Exception error = null;
                for (var i = 0; i < paths.Count && error == null; i++)
                {
                    error = Try(() =>
                    {
                        var target = Path.Combine(installFolder, paths[i]);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, Fetch(new Uri(applicationManifest, paths[i])));
                    });
                    if (error == null)
                    {
                        DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs((i + 1) * 100 / paths.Count));
                    }
                }
                DownloadApplicationCompleted?.Invoke(this, new DownloadApplicationCompletedEventArgs(error));
            });
        }

        public void Dispose()
        {
            // Nothing is held open between calls.
        }

        private static Exception Try(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static byte[] Fetch(Uri uri) =>
            uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : Http.GetByteArrayAsync(uri).GetAwaiter().GetResult();

        private static XDocument Load(Uri uri) => XDocument.Load(new MemoryStream(Fetch(uri)));

        // Manifests mix XML namespaces, so elements and attributes are matched by local name.
        private static XElement Find(XDocument document, string name) =>
            document.Descendants().FirstOrDefault(e => e.Name.LocalName == name)
                ?? throw new InvalidDataException("The manifest has no " + name + " element.");

        private static string Attribute(XElement element, string name) =>
            element.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
    }

    /// <summary>
    /// This stub carries only the error, without the manifest and identity details the public class
    /// exposes.
    /// </summary>
    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        public GetManifestCompletedEventArgs(Exception error) : base(error, false, null)
        {
        }
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DownloadApplicationCompletedEventArgs(Exception error) : base(error, false, null)
        {
        }
    }

    public class DownloadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public DownloadProgressChangedEventArgs(int progressPercentage) : base(progressPercentage, null)
        {
        }
    }
}
