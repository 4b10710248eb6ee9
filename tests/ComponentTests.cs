using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace VoiceChangerNative.Tests {
    /// <summary>
    /// Component setup as PrepareComponents runs it, against the test's own HttpListener serving
    /// a manifest and files. The client never signs in: downloads stay behind the licence check.
    /// </summary>
    public class ComponentTests : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly List<string> requested = new List<string>();
        private readonly string server;
        private string manifestAnswer;

        public ComponentTests() {
            server = "http://127.0.0.1:" + TestRoot.FreePort();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        [Fact]
        public void SetupInstallsVerifiedComponentsAndASecondRunDownloadsNothing() {
            byte[] engine = Encoding.UTF8.GetBytes("engine bytes"), model = new byte[70000];
            new Random(7).NextBytes(model);
            Publish(Entry("vc-rs/vc-rs.exe", engine), Entry("models/默认 声音/voice.onnx", model));
            string root = TestRoot.NewFolder();
            var reports = new List<string>();

            long installed = new ComponentManager(root, new AuthClient(server, false)).Ensure((file, done, total, index, count) => reports.Add(file + " " + done + "/" + total + " " + index + "/" + count));

            Assert.Equal(engine.Length + model.Length, installed);
            Assert.Equal(engine, File.ReadAllBytes(Path.Combine(root, "vc-rs", "vc-rs.exe")));
            Assert.Equal(model, File.ReadAllBytes(Path.Combine(root, "models", "默认 声音", "voice.onnx")));
            Assert.Empty(Directory.GetFiles(root, "*.part", SearchOption.AllDirectories));
            Assert.Contains("models/默认 声音/voice.onnx 70000/70000 2/2", reports);
            Assert.Contains("/api/files/models/%E9%BB%98%E8%AE%A4%20%E5%A3%B0%E9%9F%B3/voice.onnx", requested);

            requested.Clear();
            var again = new ComponentManager(root, new AuthClient(server, false));
            Assert.Equal(0, again.PendingCount());
            Assert.Equal(0, again.Ensure(null));
            Assert.DoesNotContain(requested, path => path.StartsWith("/api/files/", StringComparison.Ordinal));
        }

        [Fact]
        public void AFileThatDoesNotMatchItsDigestIsNotInstalled() {
            var entry = Entry("vc-rs/vc-rs.exe", Encoding.UTF8.GetBytes("expected"));
            Publish(entry);
            files["vc-rs/vc-rs.exe"] = Encoding.UTF8.GetBytes("tampered");
            string root = TestRoot.NewFolder();
            Assert.Throws<InvalidOperationException>(() => new ComponentManager(root, new AuthClient(server, false)).Ensure(null));
            Assert.False(File.Exists(Path.Combine(root, "vc-rs", "vc-rs.exe")));
            Assert.False(File.Exists(Path.Combine(root, "vc-rs", "vc-rs.exe.part")));
        }

        [Theory]
        [InlineData("../outside.bin")]
        [InlineData("models/con.txt")]
        [InlineData("/etc/outside.bin")]
        public void AnUnsafePathRefusesTheWholeManifest(string path) {
            Publish(Entry("vc-rs/vc-rs.exe", new byte[] { 1 }), Entry(path, new byte[] { 2 }));
            string root = TestRoot.NewFolder();
            Assert.Throws<InvalidOperationException>(() => new ComponentManager(root, new AuthClient(server, false)).Ensure(null));
            Assert.DoesNotContain(requested, item => item.StartsWith("/api/files/", StringComparison.Ordinal));
        }

        [Fact]
        public void AManifestWhoseDigestDoesNotMatchIsRefused() {
            Publish(Entry("vc-rs/vc-rs.exe", new byte[] { 1 }));
            manifestAnswer = manifestAnswer.Replace("\"sha256\":\"", "\"sha256\":\"0");
            string root = TestRoot.NewFolder();
            Assert.Throws<InvalidOperationException>(() => new ComponentManager(root, new AuthClient(server, false)).Ensure(null));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        private Dictionary<string, object> Entry(string path, byte[] content) {
            files[path] = content;
            return new Dictionary<string, object> { { "path", path }, { "size", content.Length }, { "sha256", Hex(content) } };
        }

        private void Publish(params Dictionary<string, object>[] entries) {
            byte[] manifest = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "version", "1.0.0" }, { "files", entries } }));
            manifestAnswer = Json.Serialize(new Dictionary<string, object> { { "sha256", Hex(manifest) }, { "manifest_b64", Convert.ToBase64String(manifest) } });
        }

        private static string Hex(byte[] content) { return BitConverter.ToString(SHA256.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant(); }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = context.Request.RawUrl;
                lock (requested) requested.Add(path);
                byte[] body = null;
                if (path == "/api/manifest") body = Encoding.UTF8.GetBytes(manifestAnswer);
                else if (path.StartsWith("/api/files/", StringComparison.Ordinal)) files.TryGetValue(Uri.UnescapeDataString(path.Substring(11)), out body);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
