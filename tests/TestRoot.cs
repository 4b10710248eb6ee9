using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Localization, the registry and the recorder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceChangerNative.Tests {
    /// <summary>
    /// Scratch folders, an installed layout built from the stand-ins in stubs/, and Program's
    /// command-line modes called as Main calls them.
    /// </summary>
    internal static class TestRoot {
        public static readonly string Repository = FindRepository();

        public static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "VoiceChangerNative.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A root with vc-rs and the converter stand-ins, the preview source and one voice.
        /// </summary>
        public static string Installed() {
            string root = NewFolder();
            Copy(Path.Combine(Repository, "stubs", "vc-rs", "vc-rs.exe"), Path.Combine(root, "vc-rs", "vc-rs.exe"));
            Copy(Path.Combine(Repository, "stubs", "converter", "converter.exe"), Path.Combine(root, "converter", "converter.exe"));
            Copy(PreviewSource, Path.Combine(root, "assets", "preview-source.wav"));
            Directory.CreateDirectory(Path.Combine(root, "models", "steady"));
            File.WriteAllText(Path.Combine(root, "models", "steady", "steady.onnx"), "model");
            return root;
        }

        /// <summary>
        /// The preview source as the build copies it beside the program.
        /// </summary>
        public static string PreviewSource { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "preview-source.wav"); } }

        public static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int RunMode(string name, params object[] arguments) {
            MethodInfo mode = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            try { return (int)mode.Invoke(null, arguments); } catch (TargetInvocationException error) {
                ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }

        private static void Copy(string source, string target) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target);
        }

        private static string FindRepository() {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "vc-rs", "vc-rs.exe"))) folder = folder.Parent;
            return folder.FullName;
        }
    }
}
