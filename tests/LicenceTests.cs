using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VoiceChangerNative.Tests {
    /// <summary>
    /// The licence server stand-in (stubs/licence-server.py) on a loopback port for the tests
    /// that use it.
    /// </summary>
    public sealed class LicenceServer : IDisposable {
        public const string Refusal = "此账号未获授权。 This account is not licensed.";
        public readonly string Address;
        private readonly Process process;

        public LicenceServer() {
            int port = TestRoot.FreePort();
            Address = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestRoot.Repository, "stubs", "licence-server.py") + "\" " + port) { UseShellExecute = false });
            for (int attempt = 0; ; attempt++) {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } }
    }

    /// <summary>
    /// Sign-in, registration, the heartbeat and the account command-line modes against the
    /// licence server stand-in, which never grants a licence.
    /// </summary>
    public class LicenceTests : IClassFixture<LicenceServer> {
        private readonly LicenceServer server;

        public LicenceTests(LicenceServer server) { this.server = server; }

        [Fact]
        public void ARefusedSignInShowsTheServersText() {
            var auth = new AuthClient(server.Address + "/", false);
            var refused = Assert.Throws<InvalidOperationException>(() => auth.Login("amy", "password123"));
            Assert.Equal(LicenceServer.Refusal, refused.Message);
            Assert.Null(auth.LicenseExpiresAt);
        }

        [Fact]
        public void ARegistrationIsSubmittedForApproval() {
            new AuthClient(server.Address, false).Register("amy", "password123");
        }

        [Fact]
        public void TheHeartbeatTellsARefusalFromAnUnreachableServer() {
            Assert.Equal(AuthorizationHeartbeat.Rejected, new AuthClient(server.Address, false).Heartbeat());
            Assert.Equal(AuthorizationHeartbeat.NetworkFailure, new AuthClient("http://127.0.0.1:" + TestRoot.FreePort(), false).Heartbeat());
        }

        [Fact]
        public void AnUnreachableServerGivesItsOwnMessageOnSignIn() {
            var auth = new AuthClient("http://127.0.0.1:" + TestRoot.FreePort(), false);
            var error = Assert.Throws<InvalidOperationException>(() => auth.Login("amy", "password123"));
            Assert.Equal(Localization.T("无法连接服务器，请检查网络后重试。", "Cannot reach the server. Check your network and try again."), error.Message);
        }

        [Fact]
        public void AuthTestReportsTheRefusedSignIn() {
            string report = Path.Combine(TestRoot.NewFolder(), "auth.json");
            Assert.Equal(1, TestRoot.RunMode("AuthTest", server.Address, "amy", "password123", report));
            var values = Json.ParseObject(File.ReadAllText(report));
            Assert.Equal(false, values["login"]);
            Assert.Equal("login", values["step"]);
            Assert.Contains(LicenceServer.Refusal, (string)values["error"]);
        }

        [Fact]
        public void AuthTestFromStandardInputReportsTheRefusedSignIn() {
            string report = Path.Combine(TestRoot.NewFolder(), "auth.json");
            Assert.Equal(1, RunWithInput("{\"user\":\"amy\",\"password\":\"password123\"}", "RunAccountCheck", new[] { "--authtest-stdin", server.Address, report }, false));
            var values = Json.ParseObject(File.ReadAllText(report));
            Assert.Equal(false, values["login"]);
            Assert.Contains(LicenceServer.Refusal, (string)values["error"]);
        }

        [Fact]
        public void PrepareFromStandardInputDownloadsNothingWithoutALicence() {
            string folder = TestRoot.NewFolder(), target = Path.Combine(folder, "install"), report = Path.Combine(folder, "prepare.json");
            Assert.Equal(1, RunWithInput("{\"user\":\"amy\",\"password\":\"password123\"}", "RunAccountCheck", new[] { "--prepare-stdin", server.Address, target, report }, true));
            var values = Json.ParseObject(File.ReadAllText(report));
            Assert.Equal(false, values["componentsReady"]);
            Assert.Equal("InvalidOperationException: " + LicenceServer.Refusal, values["error"]);
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void AccountChecksRefuseEmptyInput() {
            string report = Path.Combine(TestRoot.NewFolder(), "auth.json");
            Assert.Equal(1, RunWithInput("", "RunAccountCheck", new[] { "--authtest-stdin", server.Address, report }, false));
            Assert.Equal(false, Json.ParseObject(File.ReadAllText(report))["componentsReady"]);
        }

        private static int RunWithInput(string input, string mode, string[] arguments, bool prepare) {
            TextReader previous = Console.In;
            Console.SetIn(new StringReader(input));
            try { return TestRoot.RunMode(mode, arguments, prepare); } finally { Console.SetIn(previous); }
        }
    }
}
