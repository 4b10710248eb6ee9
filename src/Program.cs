/*
 * Starts a WPF voice-changer client and picks a run mode from the command line. The modes are an
 * elevated microphone rename, headless self-test and account checks that write JSON reports,
 * screenshot rendering, or the interactive app. In the interactive flow, a login dialog repeats
 * until an AuthClient is accepted or the dialog is closed. Components are then prepared in a
 * SetupView, and MainView runs with a NativeController while two DispatcherTimers watch license
 * expiry and the server heartbeat. When authorization ends, the controller is suspended until a
 * reauthentication dialog succeeds or the main window is closed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VoiceChangerNative {
    public static class Program {
        /// <summary>
        /// WPF windows need an STA thread. The returned int is the process exit code, which comes
        /// from each diagnostic mode or from Application.Run.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            // Checked before FindRoot and Localization, so the elevated rename never creates or
            // touches a data directory.
            if (args.Length > 0 && args[0] == "--rename-mic") return RunElevatedRename(args);
            string root = FindRoot();
            // Each mode needs an exact argument count. For example, "--render out.png" is two
            // arguments and selects render mode, but adding a third argument matches no mode and
            // starts the interactive UI instead.
            bool renderOnly = args.Length == 2 && (args[0] == "--render" || args[0] == "--render-dialogs");
            bool selfTest = args.Length == 2 && args[0] == "--selftest";
            bool authTest = args.Length == 5 && args[0] == "--authtest";
            bool authTestStdin = args.Length == 3 && args[0] == "--authtest-stdin";
            bool prepareStdin = args.Length == 4 && args[0] == "--prepare-stdin";
            bool renderEntry = args.Length == 2 && args[0] == "--render-entry";
            // Diagnostic and render runs get a fresh, unique temp data directory each time. The
            // interactive app keeps its state in .native-data beside the executable.
            string data = renderOnly || selfTest || authTest || authTestStdin || prepareStdin || renderEntry
                ? Path.Combine(Path.GetTempPath(), "VoiceChangerNative.Run", Guid.NewGuid().ToString("N"))
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".native-data");
            // Must run before any Localization.T call, including the ones in the headless modes
            // below.
            Localization.Initialize(data);
            if (selfTest) return SelfTest(root, SafeOutputPath(CliArg(args, 1)));
            if (authTest) return AuthTest(CliArg(args, 1), CliArg(args, 2), CliArg(args, 3), SafeOutputPath(CliArg(args, 4)));
            // Both stdin modes share one routine. The prepare flag decides which argument
            // positions hold the target directory and the report path.
            if (authTestStdin || prepareStdin) return RunAccountCheck(args, prepareStdin);
            // Explicit shutdown keeps the app alive while the login and setup dialogs open and
            // close before the main window exists. The mode is switched to OnMainWindowClose just
            // before the main window runs.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Renders the login and setup screens once per language into PNGs named with a
            // ".login-" or ".setup-" suffix plus the language code, without showing any window.
            if (renderEntry) {
                string entryOut = SafeOutputPath(args[1]);
                Directory.CreateDirectory(Path.GetDirectoryName(entryOut));
                foreach (string entryLanguage in new[] { "zh", "en" }) {
                    Localization.SetLanguage(entryLanguage);
                    RenderOwnContent(new LoginView("https://voice-server.example", "", "", false), entryOut + ".login-" + entryLanguage + ".png");
                    var entrySetup = new SetupView();
                    entrySetup.ShowFailure(Localization.T("连接中断，请重新打开声屿继续下载。", "Connection interrupted. Reopen Shengyu to resume the download."));
                    RenderOwnContent(entrySetup, entryOut + ".setup-" + entryLanguage + ".png");
                }
                return 0;
            }
            // Marking the exception handled keeps the dispatcher running after the error is logged
            // to native.log and the user is told to reopen the app.
            app.DispatcherUnhandledException += (sender, e) => { WriteError(data, e.Exception); e.Handled = true; MessageBox.Show(Localization.T("界面遇到了问题，请关闭后重新打开。", "The interface encountered a problem. Please close and reopen the app."), Localization.T("声屿", "Shengyu"), MessageBoxButton.OK, MessageBoxImage.Information); };
            var config = ServerConfig.Load(AppDomain.CurrentDomain.BaseDirectory);
            AuthClient auth = null;
            if (!renderOnly) {
                // Loaded once; after a language switch it is replaced by whatever the user had
                // typed.
                string savedPassword = config.LoadSavedPassword();
                // The dialog is rebuilt only after a language change. Otherwise the loop either
                // exits the process or ends with an accepted client.
                while (auth == null) {
                    var login = new LoginView(config.Server, config.User, savedPassword, false);
                    AuthClient attempt = null;
                    bool loginClosed = false;
                    AuthClient candidate = null;
                    // If the dialog closes while a request is in flight and no login has been
                    // accepted, the pending request is cancelled. The flag also tells the async
                    // handlers to drop late results.
                    login.Closed += (sender, e) => { loginClosed = true; if (attempt == null && candidate != null) candidate.CancelPendingRequests(); };
                    login.LoginRequested += async () => {
                        if (string.IsNullOrWhiteSpace(login.UserBox.Text) || string.IsNullOrEmpty(login.PasswordBox.Password)) {
                            login.SetStatus(Localization.T("请输入账号和密码。", "Enter your account and password."), true);
                            return;
                        }
                        string username = login.UserBox.Text.Trim(), password = login.PasswordBox.Password;
                        login.SetStatus(Localization.T("正在登录…", "Signing in…"), false); login.SetBusy(true);
                        try {
                            candidate = new AuthClient(config.Server, config.DevLocal);
                            // Login runs on the thread pool so the dialog stays responsive. The
                            // continuation returns to the UI thread, where a closed dialog means
                            // the result is thrown away.
                            await Task.Run(() => candidate.Login(username, password));
                            if (loginClosed) return;
                            attempt = candidate;
                            // attempt is set before Close, so the Closed handler does not cancel
                            // the accepted client. The password is stored only when Remember is
                            // checked; otherwise an empty string clears it.
                            config.User = username; config.SavePassword(login.RememberBox.IsChecked == true ? password : ""); config.Save(); login.Close();
                        } catch (Exception error) { if (loginClosed) return; attempt = null; login.SetStatus(error.Message, true); login.SetBusy(false); }
                    };
                    login.RegisterRequested += async () => {
                        string username = login.UserBox.Text.Trim(), password = login.PasswordBox.Password;
                        // Validation happens before any network call. For example, "a" fails the
                        // 2–32 length rule and "a.b" fails the character set.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(username, "^[A-Za-z0-9_-]{2,32}$")) { login.SetStatus(Localization.T("账号需为 2–32 位字母、数字、下划线或短横线。", "Use 2–32 letters, numbers, underscores, or hyphens for the account."), true); return; }
                        if (password.Length < 8 || password.Length > 128) { login.SetStatus(Localization.T("密码需为 8–128 位。", "Password must be 8–128 characters."), true); return; }
                        if (password != login.ConfirmPasswordBox.Password) { login.SetStatus(Localization.T("两次输入的密码不一致。", "The passwords do not match."), true); return; }
                        login.SetStatus(Localization.T("正在提交注册…", "Submitting registration…"), false); login.SetBusy(true);
                        // A successful registration does not sign in. candidate is cleared and the
                        // dialog stays open, so the user must still log in.
                        try { candidate = new AuthClient(config.Server, config.DevLocal); await Task.Run(() => candidate.Register(username, password)); if (loginClosed) return; candidate = null; login.ShowRegistrationSubmitted(); login.SetBusy(false); }
                        catch (Exception error) { if (loginClosed) return; candidate = null; login.SetStatus(error.Message, true); login.SetBusy(false); }
                    };
                    // Blocks until the dialog closes. The handlers above run inside its nested
                    // message loop.
                    login.ShowDialog();
                    // The typed account and password carry over, so the rebuilt dialog in the new
                    // language shows them again.
                    if (login.LanguageChanged) { config.User = login.UserBox.Text.Trim(); savedPassword = login.PasswordBox.Password; continue; }
                    // Closing the dialog without a successful login exits normally with code 0.
                    if (attempt == null) return 0;
                    auth = attempt;
                }
                // Exits with code 1 if component setup failed or the user closed the setup window
                // first.
                if (!PrepareComponents(root, data, auth)) return 1;
            }
            var view = new MainView { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var controller = new NativeController(view, root, data);
            // These locals are shared by the closures below. sessionGeneration goes up on every
            // end, resume and window close, so a heartbeat started under an older generation is
            // ignored when it finishes.
            DispatcherTimer authorizationTimer = null, expirationTimer = null; bool heartbeatPending = false, authorizationEnded = false, viewClosed = false;
            int sessionGeneration = 0;
            if (!renderOnly) {
                view.SetAccountStatus(LicenseStatus(auth));
                Action<string> endAuthorization = null;
                // authorizationEnded makes repeat calls no-ops until reauthentication finishes.
                // Both timers are assigned before they start, and they are the only callers, so
                // the Stop calls never see null.
                endAuthorization = async message => {
                    if (viewClosed || authorizationEnded) return;
                    authorizationEnded = true; sessionGeneration++;
                    authorizationTimer.Stop(); expirationTimer.Stop(); auth.CancelPendingRequests();
                    await controller.SuspendForAuthorizationAsync(message);
                    if (viewClosed) return;
                    // A modal prompt. If it returns null, the user closed it, and the main window
                    // closes too.
                    var renewed = PromptForReauthentication(config, message);
                    if (viewClosed) return;
                    if (renewed == null) { view.Close(); return; }
                    auth = renewed; controller.ResumeAfterAuthorization(); view.SetAccountStatus(LicenseStatus(auth));
                    // The generation is bumped again, so a heartbeat from the suspended period
                    // cannot end the renewed session.
                    authorizationEnded = false; sessionGeneration++; authorizationTimer.Start(); expirationTimer.Start();
                };
                // Heartbeat every 60 seconds, skipped while a previous one is still pending or the
                // session is suspended.
                authorizationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                authorizationTimer.Tick += async (sender, e) => {
                    if (authorizationEnded || heartbeatPending) return;
                    if (AuthorizationExpired(auth)) { endAuthorization(Localization.T("授权已到期，请重新登录。", "Authorization expired. Sign in again.")); return; }
                    // The current client and generation are captured, so a result that arrives
                    // after reauthentication or window close can be recognised as stale.
                    int heartbeatGeneration = sessionGeneration; var activeAuth = auth; heartbeatPending = true;
                    var heartbeat = await Task.Run(() => activeAuth.Heartbeat());
                    heartbeatPending = false;
                    if (viewClosed || heartbeatGeneration != sessionGeneration || authorizationEnded) return;
                    // Only a Rejected result ends the session. Any other result leaves it running.
                    if (heartbeat == AuthorizationHeartbeat.Rejected) endAuthorization(Localization.T("授权已失效，请重新登录。", "Authorization is no longer valid. Sign in again."));
                };
                // Checks expiry locally every second, with no network call, so an expired license
                // stops the session within about a second.
                expirationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                expirationTimer.Tick += (sender, e) => { if (!authorizationEnded && AuthorizationExpired(auth)) endAuthorization(Localization.T("授权已到期，请重新登录。", "Authorization expired. Sign in again.")); };
                // Closing the window invalidates in-flight heartbeats, stops both timers and
                // cancels the current client's requests.
                view.Closed += (sender, e) => { viewClosed = true; sessionGeneration++; if (authorizationTimer != null) authorizationTimer.Stop(); if (expirationTimer != null) expirationTimer.Stop(); if (auth != null) auth.CancelPendingRequests(); };
            }
            if (renderOnly) {
                // Runs on Startup so the dispatcher exists before the controller starts. Shutdown
                // is always attempted, and the exit code is 1 if either the render or the shutdown
                // failed.
                app.Startup += async (sender, e) => {
                    int exitCode = 0;
                    try {
                        await controller.InitializeAsync();
                        if (!controller.IsReady) throw new InvalidOperationException("Native engine was not ready: " + controller.LastError);
                        string output = SafeOutputPath(CliArg(args, 1));
                        // An existing output is never overwritten. RenderOwnContent also opens its
                        // files with CreateNew.
                        if (File.Exists(output)) throw new IOException("Render output already exists.");
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // Dialog mode writes three PNGs with the suffixes .main.png, .settings.png
                        // and .add.png next to the given path.
                        if (args[0] == "--render-dialogs") {
                            RenderOwnContent(view, output + ".main.png");
                            RenderOwnContent(controller.CreateSettingsDialog(), output + ".settings.png");
                            RenderOwnContent(controller.CreateAddVoiceDialog(), output + ".add.png");
                        } else {
                            RenderOwnContent(view, output);
                        }
                        // A JSON sidecar records the window size, resize lock, input count,
                        // readiness, button states and current voice name. threeDigit and compact
                        // are fixed values.
                        var values = new Dictionary<string, object> {
                            {"threeDigit",true},{"compact",false},{"width",view.Width},{"height",view.Height},
                            {"fixed",view.ResizeMode==ResizeMode.NoResize},{"inputs",controller.AvailableInputCount},
                            {"ready",controller.IsReady},{"startEnabled",view.StartButton.IsEnabled},
                            {"sampleEnabled",view.PreviewButton.IsEnabled},{"voice",view.CurrentName.Text}
                        };
                        File.WriteAllText(output + ".json", new JavaScriptSerializer().Serialize(values), new UTF8Encoding(false));
                    } catch (Exception error) { exitCode = 1; WriteError(data, error); }
                    // Runs even after a render failure, so the engine is stopped before the app
                    // exits.
                    try { await controller.ShutdownAsync(); } catch (Exception error) { exitCode = 1; WriteError(data, error); }
                    app.Shutdown(exitCode);
                };
                return app.Run();
            }
            // The timers start only after the controller has initialized, and not at all if
            // authorization already ended in the meantime.
            view.Loaded += async (sender, e) => {
                await controller.InitializeAsync();
                if (authorizationTimer != null && !authorizationEnded) { authorizationTimer.Start(); expirationTimer.Start(); }
            };
            app.MainWindow = view; app.ShutdownMode = ShutdownMode.OnMainWindowClose; return app.Run(view);
        }
        /// <summary>
        /// LicenseExpiresAt holds Unix-epoch seconds. Null means no expiry, so the license never
        /// counts as expired. Otherwise it expires once the UTC clock reaches or passes that
        /// instant.
        /// </summary>
        private static bool AuthorizationExpired(AuthClient auth) {
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return auth.LicenseExpiresAt != null && DateTime.UtcNow >= origin.AddSeconds(auth.LicenseExpiresAt.Value);
        }
        /// <summary>
        /// Null gives the "ongoing" label. Any other value is converted from epoch seconds to local
        /// time and shown as yyyy-MM-dd HH:mm.
        /// </summary>
        private static string LicenseStatus(AuthClient auth) {
            if (auth.LicenseExpiresAt == null) return Localization.T("授权：长期", "Authorization: ongoing");
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string text = origin.AddSeconds(auth.LicenseExpiresAt.Value).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            return Localization.T("授权至 " + text + "（本地时间）", "Authorized until " + text + " (local)");
        }
        /// <summary>
        /// Same login flow as at startup, but the mode and language buttons are hidden, so only
        /// sign-in is possible. The reason is shown as an error status. Returns the new client, or
        /// null if the dialog is closed first.
        /// </summary>
        private static AuthClient PromptForReauthentication(ServerConfig config, string reason) {
            var login = new LoginView(config.Server, config.User, config.LoadSavedPassword(), false);
            AuthClient accepted = null, candidate = null;
            bool loginClosed = false;
            login.ModeButton.Visibility = Visibility.Collapsed;
            login.LanguageButton.Visibility = Visibility.Collapsed;
            login.SetStatus(reason, true);
            login.Closed += (sender, e) => { loginClosed = true; if (accepted == null && candidate != null) candidate.CancelPendingRequests(); };
            login.LoginRequested += async () => {
                if (string.IsNullOrWhiteSpace(login.UserBox.Text) || string.IsNullOrEmpty(login.PasswordBox.Password)) { login.SetStatus(Localization.T("请输入账号和密码。", "Enter your account and password."), true); return; }
                login.SetBusy(true);
                try {
                    string username = login.UserBox.Text.Trim(), password = login.PasswordBox.Password;
                    candidate = new AuthClient(config.Server, config.DevLocal);
                    await Task.Run(() => candidate.Login(username, password));
                    if (loginClosed) return;
                    // accepted is set before Close, so the Closed handler leaves the new client's
                    // requests alone.
                    accepted = candidate; config.User = username; config.SavePassword(login.RememberBox.IsChecked == true ? password : ""); config.Save(); login.Close();
                }
                catch (Exception error) { if (!loginClosed) { login.SetStatus(error.Message, true); login.SetBusy(false); } }
            };
            login.ShowDialog();
            return accepted;
        }
        /// <summary>
        /// Shows a modal SetupView and, once it has loaded, runs ComponentManager.Ensure on the
        /// thread pool. Returns true only if Ensure completes before the user closes the window; a
        /// failure leaves the window open with an error message.
        /// </summary>
        private static bool PrepareComponents(string root, string data, AuthClient auth) {
            var setup = new SetupView(); bool ready = false, closed = false;
            // Closing before setup finishes cancels the client's pending requests, which aborts
            // any running download.
            setup.Closed += (sender, e) => { closed = true; if (!ready) auth.CancelPendingRequests(); }; setup.Loaded += async (sender, e) => {
                Action work = () => {
                    var manager = new ComponentManager(root, auth);
                    var clock = Stopwatch.StartNew(); long lastUpdate = -1000; int lastFile = -1;
                    manager.Ensure((file, done, total, index, count) => {
                        // Throwing from the progress callback aborts Ensure once the window is
                        // closed. The catch below then sees closed and returns quietly.
                        if (closed) throw new OperationCanceledException();
                        // For the same unfinished file, updates are posted at most every 100 ms. A
                        // new file index or a finished file always posts one.
                        if (index == lastFile && done < total && clock.ElapsedMilliseconds - lastUpdate < 100) return;
                        lastUpdate = clock.ElapsedMilliseconds; lastFile = index;
                        // BeginInvoke posts the update to the UI thread without blocking the
                        // download worker.
                        setup.Dispatcher.BeginInvoke(new Action(() => {
                            if (closed) return;
                            setup.TitleText.Text = Localization.T("正在准备声音组件…", "Preparing voice components…"); setup.FileText.Text = file;
                            // A total of zero shows 0% instead of dividing by zero. Example: done
                            // 5242880 of total 10485760 gives 50 and "5.0/10.0 MB".
                            setup.Bar.IsIndeterminate = false; setup.Bar.Value = total > 0 ? done * 100.0 / total : 0;
                            setup.PercentText.Text = string.Format("{0}/{1} · {2:0.0}/{3:0.0} MB", index, count, done / 1048576.0, total / 1048576.0);
                        }));
                    });
                };
                // ready is set before Close, so the Closed handler does not cancel requests after
                // a successful setup.
                try { await Task.Run(work); if (closed) return; ready = true; setup.Close(); } catch (Exception error) { if (closed) return; WriteError(data, error); setup.ShowFailure(Localization.T("组件准备失败：", "Component setup failed: ") + error.Message); }
            }; setup.ShowDialog(); return ready;
        }
        /// <summary>
        /// Reads credentials as one JSON line from stdin. The layouts are server then report for
        /// --authtest-stdin, and server, target, report for --prepare-stdin.
        /// </summary>
        private static int RunAccountCheck(string[] args, bool prepare) {
            string output = SafeOutputPath(args[prepare ? 3 : 2]);
            try {
                string input = Console.In.ReadLine();
                // Empty input, or more than 8192 characters, is rejected before any parsing.
                if (string.IsNullOrEmpty(input) || input.Length > 8192) throw new InvalidOperationException("Invalid diagnostic credentials input.");
                var values = Json.ParseObject(input);
                string user = Convert.ToString(values["user"]), password = Convert.ToString(values["password"]);
                if (!prepare) return AuthTest(args[1], user, password, output);
                var auth = new AuthClient(args[1], false); auth.Login(user, password);
                // Prepare mode requires a successful login and an Ok heartbeat before it creates
                // the target directory and downloads into it.
                if (auth.Heartbeat() != AuthorizationHeartbeat.Ok) throw new InvalidOperationException("Account heartbeat failed."); string target = Path.GetFullPath(args[2]); Directory.CreateDirectory(target);
                // A null progress callback runs Ensure without UI. Its return value is recorded as
                // downloadedBytes.
                long downloaded = new ComponentManager(target, auth).Ensure(null);
                File.WriteAllText(output, Json.Serialize(new Dictionary<string, object> { {"login",true},{"heartbeat",true},{"componentsReady",true},{"downloadedBytes",downloaded},{"target",target} }), new UTF8Encoding(false));
                return 0;
            } catch (Exception error) {
                // Every failure, including bad stdin input, writes a report with componentsReady
                // false plus the exception type and message, and returns 1.
                File.WriteAllText(output, Json.Serialize(new Dictionary<string, object> { {"componentsReady",false},{"error",error.GetType().Name + ": " + error.Message} }), new UTF8Encoding(false));
                return 1;
            }
        }
        private static string CliArg(string[] args, int index) { return args.Length > index ? args[index] : ""; }
        /// <summary>
        /// Resolves the argument to a full path. Throws ArgumentException if the result is empty,
        /// contains ".." followed by a separator, or ends with "..".
        /// </summary>
        private static string SafeOutputPath(string argument) {
            string path = Path.GetFullPath(argument);
            if (string.IsNullOrEmpty(path) || path.IndexOf(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) >= 0 || path.EndsWith("..", StringComparison.Ordinal)) throw new ArgumentException("输出路径无效。");
            return path;
        }
        /// <summary>
        /// Writes a JSON report whatever happens. Exit code is 1 only if an error was recorded.
        /// step is overwritten at each stage, so after a failure it names the last stage that
        /// started.
        /// </summary>
        private static int AuthTest(string server, string user, string password, string reportPath) {
            var serializer = new JavaScriptSerializer();
            var result = new Dictionary<string, object>();
            try {
                var auth = new AuthClient(server, true);
                result["step"] = "login";
                auth.Login(user, password);
                result["login"] = true;
                result["step"] = "heartbeat";
                result["heartbeat"] = auth.Heartbeat() == AuthorizationHeartbeat.Ok;
                var raw = auth.GetManifestRaw();
                object debugB64;
                raw.TryGetValue("manifest_b64", out debugB64);
                // Records -1 when the raw manifest has no manifest_b64 entry; otherwise records
                // the length of its string form.
                result["debugB64Length"] = debugB64 == null ? -1 : Convert.ToString(debugB64).Length;
                result["step"] = "manifest";
                var manifest = auth.GetVerifiedManifest();
                result["step"] = "verify-done";
                result["manifestVerified"] = true;
                result["manifestVersion"] = manifest["version"];
                object filesValue;
                manifest.TryGetValue("files", out filesValue);
                var files = (object[])filesValue;
                result["manifestFiles"] = files.Length;
                // Only the first manifest file is downloaded, into a throwaway temp directory. It
                // passes when the file exists and its length matches the manifest size.
                if (files.Length > 0) {
                    var file = (Dictionary<string, object>)files[0];
                    string temp = Path.Combine(Path.GetTempPath(), "VoiceChangerNative.AuthTest", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temp);
                    string part = Path.Combine(temp, "part.bin");
                    auth.DownloadFile(Convert.ToString(file["path"]), Convert.ToInt64(file["size"]), Convert.ToString(file["sha256"]), part, null);
                    result["downloadOk"] = File.Exists(part) && new FileInfo(part).Length == Convert.ToInt64(file["size"]);
                    Directory.Delete(temp, true);
                }
            } catch (Exception error) {
                result["login"] = false;
                result["error"] = error.ToString();
            }
            File.WriteAllText(reportPath, serializer.Serialize(result), new UTF8Encoding(false));
            return result.ContainsKey("error") ? 1 : 0;
        }
        /// <summary>
        /// Parses --endpoint-id followed by a value, --reset, and --name=value with surrounding
        /// quotes trimmed. For example, --name="Mic A" gives Mic A. Unknown arguments are ignored.
        /// </summary>
        private static int RunElevatedRename(string[] args) {
            string endpoint = "", name = ""; bool reset = false;
            for (int index = 1; index < args.Length; index++) {
                if (args[index] == "--endpoint-id" && index + 1 < args.Length) endpoint = args[++index];
                else if (args[index] == "--reset") reset = true;
                else if (args[index].StartsWith("--name=", StringComparison.Ordinal)) name = args[index].Substring(7).Trim('"');
            }
            return MicRenamer.PrivilegedMain(endpoint, name, reset);
        }
        /// <summary>
        /// Builds a report of engine and converter availability, the audio endpoints and the
        /// microphone candidate count. It then converts a preview sample with each voice model. The
        /// report is written even when an exception stops the checks early.
        /// </summary>
        private static int SelfTest(string root, string outPath) {
            var report = new Dictionary<string, object>();
            try {
                var engine = new EngineHost(Path.Combine(root, "vc-rs"));
                var voices = new VoiceStore(root);
                var converter = new ConverterHost(root);
                report["engineAvailable"] = engine.Available;
                report["converterAvailable"] = converter.Available;
                var ins = new List<string>(); foreach (var item in AudioEndpoints.Inputs()) ins.Add(item.Name);
                var outs = new List<string>(); foreach (var item in AudioEndpoints.Outputs()) outs.Add(item.Name);
                report["inputs"] = ins; report["outputs"] = outs;
                report["defaultInput"] = AudioEndpoints.DefaultInputName();
                report["micCandidates"] = MicRenamer.ListCandidates().Count;
                var models = new List<object>();
                string source = Path.Combine(root, "assets", "preview-source.wav");
                string temp = Path.Combine(Path.GetTempPath(), "VoiceChangerNative.SelfTest");
                Directory.CreateDirectory(temp);
                var previews = new List<object>();
                foreach (var model in voices.List()) {
                    models.Add(new Dictionary<string, object> { {"name",model.Name},{"label",model.Label} });
                    // Slashes in model names become underscores, so each preview is a single file
                    // directly in the temp folder.
                    string output = Path.Combine(temp, model.Name.Replace('/', '_') + ".wav");
                    try {
                        engine.ConvertWav(voices.ModelPath(model.Name), source, output);
                        var info = new FileInfo(output);
                        var head = new byte[4]; using (var file = File.OpenRead(output)) file.Read(head, 0, 4);
                        // Each preview records its byte size, whether its first four bytes match a
                        // fixed signature (the riff flag), and whether its RMS exceeds 0.001 of
                        // full scale.
                        previews.Add(new Dictionary<string, object> { {"name",model.Name},{"bytes",info.Length},{"riff",head[0]==82&&head[1]==73&&head[2]==70&&head[3]==70},{"nonSilent",WavRms(output)>0.001} });
                    } finally { try { File.Delete(output); } catch { } }
                }
                report["models"] = models; report["previews"] = previews;
                string check, validationModel = Path.Combine(root, "models", "US_Male", "Male_1.pth");
                // Validation runs only when the converter is available and the fixed validation
                // model file exists.
                if (converter.Available && File.Exists(validationModel)) report["converterValidate"] = converter.Validate(validationModel, out check);
                // A non-recursive delete that only succeeds on an empty folder. Any failure is
                // ignored.
                try { Directory.Delete(temp, false); } catch { }
            } catch (Exception error) { report["error"] = error.ToString(); }
            File.WriteAllText(outPath, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
            return report.ContainsKey("error") ? 1 : 0;
        }
        /// <summary>
        /// Skips the first 44 bytes and reads the rest as signed 16-bit little-endian samples.
        /// Returns RMS divided by 32768, or 0 if no samples were read or any error occurs. Example:
        /// samples 16384 and -16384 give RMS 16384, which returns 0.5.
        /// </summary>
        private static double WavRms(string path) {
            try {
                using (var stream = File.OpenRead(path)) {
                    byte[] buffer = new byte[262144];
                    stream.Seek(44, SeekOrigin.Begin);
                    double sum = 0;
                    long count = 0;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 1) {
                        for (int index = 0; index + 1 < read; index += 2) {
                            short sample = (short)(buffer[index] | (buffer[index + 1] << 8));
                            double value = sample;
                            sum += value * value;
                            count++;
                        }
                    }
                    return count > 0 ? Math.Sqrt(sum / count) / 32768.0 : 0;
                }
            } catch { return 0; }
        }
        /// <summary>
        /// Lays out the window's content at the window's Width and Height without showing it, then
        /// renders at 96 DPI. The PNG is opened with CreateNew, so an existing file raises
        /// IOException.
        /// </summary>
        private static void RenderOwnContent(Window window, string path) {
            var content = (FrameworkElement)window.Content;
            int width = (int)window.Width, height = (int)window.Height;
            content.Width = width; content.Height = height;
            content.Measure(new Size(width, height));
            content.Arrange(new Rect(0, 0, width, height));
            content.UpdateLayout();
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) encoder.Save(file);
        }
        /// <summary>
        /// Looks for vc-rs\vc-rs.exe in the base directory, then in the directory two levels up,
        /// and otherwise falls back to the base directory. The trailing separator is trimmed, so
        /// C:\app\bin\Release\ has parent bin and grandparent C:\app.
        /// </summary>
        private static string FindRoot() {
            string current = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(current, "vc-rs", "vc-rs.exe"))) return current;
            var parent = Directory.GetParent(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (parent != null && parent.Parent != null && File.Exists(Path.Combine(parent.Parent.FullName, "vc-rs", "vc-rs.exe"))) return parent.Parent.FullName;
            return current;
        }
        /// <summary>
        /// Appends an ISO 8601 timestamp and the full exception text to native.log. IO and access
        /// errors are swallowed, so logging never throws from the handlers that call it.
        /// </summary>
        private static void WriteError(string directory, Exception error) {
            try {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "native.log"), DateTimeOffset.Now.ToString("o") + " " + error + Environment.NewLine, new UTF8Encoding(false));
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
