using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VoiceChangerNative {
    /// <summary>
    /// Client of the licence server: sign-in, registration, the periodic heartbeat, the component
    /// manifest and component downloads, as JSON over HTTP or HTTPS.
    /// </summary>
    public sealed class AuthClient {
        private readonly string server;
        private readonly bool devLocal;
        private readonly List<HttpWebRequest> pending = new List<HttpWebRequest>();
        // Only the token that the server's login answer carries is ever sent.
        private string token;

        /// <summary>
        /// devLocal accepts a self-signed certificate, and only from a loopback host.
        /// </summary>
        public AuthClient(string serverAddress, bool devLocal) {
            server = (serverAddress ?? "").Trim().TrimEnd('/');
            this.devLocal = devLocal;
        }

        /// <summary>
        /// Unix seconds in UTC from the last login or heartbeat; null means no expiry.
        /// </summary>
        public long? LicenseExpiresAt { get; private set; }

        public void Login(string username, string password) {
            Dictionary<string, object> answer = Require("POST", "/api/login", Credentials(username, password), Localization.T("登录失败，请检查账号和密码。", "Sign-in failed. Check your account and password."));
            object value;
            if (!answer.TryGetValue("token", out value) || string.IsNullOrEmpty(Convert.ToString(value))) throw new InvalidOperationException(Localization.T("登录失败：服务器没有返回授权。", "Sign-in failed: the server returned no authorization."));
            token = Convert.ToString(value);
            ReadExpiry(answer);
        }

        /// <summary>
        /// A registration waits for approval; it never signs in.
        /// </summary>
        public void Register(string username, string password) {
            Require("POST", "/api/register", Credentials(username, password), Localization.T("注册失败，请稍后再试。", "Registration failed. Please try again later."));
        }

        /// <summary>
        /// Never throws: 401 and 403 are Rejected, 200 is Ok, anything else is NetworkFailure.
        /// </summary>
        public AuthorizationHeartbeat Heartbeat() {
            try {
                Dictionary<string, object> answer;
                int status = Exchange("POST", "/api/heartbeat", null, out answer);
                if (status == 401 || status == 403) return AuthorizationHeartbeat.Rejected;
                if (status != 200) return AuthorizationHeartbeat.NetworkFailure;
                ReadExpiry(answer);
                return AuthorizationHeartbeat.Ok;
            } catch (Exception) { return AuthorizationHeartbeat.NetworkFailure; }
        }

        /// <summary>
        /// Aborts the requests in flight; the client stays usable for new ones.
        /// </summary>
        public void CancelPendingRequests() {
            HttpWebRequest[] active;
            lock (pending) active = pending.ToArray();
            foreach (HttpWebRequest request in active) { try { request.Abort(); } catch (Exception) { } }
        }

        public Dictionary<string, object> GetManifestRaw() {
            return Require("GET", "/api/manifest", null, Localization.T("无法获取组件清单。", "Unable to get the component manifest."));
        }

        /// <summary>
        /// Decodes manifest_b64 and returns it only when its SHA-256 equals the sha256 sent with it.
        /// </summary>
        public Dictionary<string, object> GetVerifiedManifest() {
            Dictionary<string, object> raw = GetManifestRaw();
            object encoded, digest;
            raw.TryGetValue("manifest_b64", out encoded);
            raw.TryGetValue("sha256", out digest);
            try {
                byte[] bytes = Convert.FromBase64String(Convert.ToString(encoded));
                if (string.Equals(Hex(SHA256.Create().ComputeHash(bytes)), Convert.ToString(digest), StringComparison.OrdinalIgnoreCase)) {
                    Dictionary<string, object> manifest = Json.ParseObject(Encoding.UTF8.GetString(bytes));
                    if (manifest != null) return manifest;
                }
            } catch (FormatException) { }
            throw new InvalidOperationException(Localization.T("组件清单校验失败。", "The component manifest failed verification."));
        }

        /// <summary>
        /// Streams one component into destination + ".part", reporting (done, size), and moves it
        /// into place only when its length and SHA-256 match; otherwise the part is deleted.
        /// </summary>
        public void DownloadFile(string path, long size, string sha256, string destination, Action<long, long> progress) {
            string part = destination + ".part";
            string address = "/api/files/" + string.Join("/", Array.ConvertAll(path.Split('/'), Uri.EscapeDataString));
            try {
                string actual = Call("GET", address, null, response => {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException(Localization.T("组件下载失败：", "Component download failed: ") + path);
                    using (Stream input = response.GetResponseStream())
                    using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (SHA256 sha = SHA256.Create()) {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            output.Write(buffer, 0, read);
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                            if (progress != null) progress(done, size);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        return done == size ? Hex(sha.Hash) : null;
                    }
                });
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Localization.T("组件校验失败：", "Component verification failed: ") + path);
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(part, destination);
            } catch (WebException) {
                DeletePart(part);
                throw new InvalidOperationException(Unreachable());
            } catch (Exception) {
                DeletePart(part);
                throw;
            }
        }

        private static void DeletePart(string part) { try { File.Delete(part); } catch (Exception) { } }

        private static Dictionary<string, object> Credentials(string username, string password) {
            return new Dictionary<string, object> { { "username", username }, { "password", password } };
        }

        private static string Unreachable() { return Localization.T("无法连接服务器，请检查网络后重试。", "Cannot reach the server. Check your network and try again."); }

        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        // The key is read only when present, so a heartbeat without it keeps the known expiry.
        private void ReadExpiry(Dictionary<string, object> answer) {
            object value;
            if (answer.TryGetValue("license_expires_at", out value)) LicenseExpiresAt = value == null ? (long?)null : Convert.ToInt64(value);
        }

        // A 2xx answer is returned; any other answer throws with the server's error text, or the
        // fallback when it sent none.
        private Dictionary<string, object> Require(string method, string path, Dictionary<string, object> body, string fallback) {
            Dictionary<string, object> answer;
            int status = Exchange(method, path, body, out answer);
            if (status == 0) throw new InvalidOperationException(Unreachable());
            if (status < 200 || status > 299) {
                object error;
                throw new InvalidOperationException(answer.TryGetValue("error", out error) && !string.IsNullOrEmpty(Convert.ToString(error)) ? Convert.ToString(error) : fallback);
            }
            return answer;
        }

        // Returns the HTTP status with the parsed answer; 0 means no answer arrived (no connection,
        // a timeout or a cancelled request).
        private int Exchange(string method, string path, Dictionary<string, object> body, out Dictionary<string, object> answer) {
            string text = null;
            int status;
            try {
                status = Call(method, path, body == null ? null : Json.Serialize(body), response => {
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                    return (int)response.StatusCode;
                });
            } catch (Exception) { status = 0; }
            answer = Json.ParseObject(text) ?? new Dictionary<string, object>();
            return status;
        }

        // One request, abortable through CancelPendingRequests until its answer has been read.
        private T Call<T>(string method, string path, string body, Func<HttpWebResponse, T> read) {
            var request = (HttpWebRequest)WebRequest.Create(server + path);
            request.Method = method;
            request.ServerCertificateValidationCallback = AcceptCertificate;
            if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            lock (pending) pending.Add(request);
            try {
                if (body != null) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(body);
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                } else if (method == "POST") {
                    request.ContentLength = 0;
                }
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException error) {
                    response = error.Response as HttpWebResponse;
                    if (response == null) throw;
                }
                using (response) return read(response);
            } finally { lock (pending) pending.Remove(request); }
        }

        private bool AcceptCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
            if (errors == SslPolicyErrors.None) return true;
            var request = sender as HttpWebRequest;
            return devLocal && request != null && request.RequestUri.IsLoopback;
        }
    }
}
