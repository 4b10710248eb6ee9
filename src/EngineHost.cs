using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace VoiceChangerNative {
    /// <summary>
    /// Runs the real-time engine vc-rs.exe between a microphone and an output device, and its
    /// one-shot WAV conversion for previews.
    /// </summary>
    public sealed class EngineHost {
        private readonly string directory;
        private Process process;
        private TaskCompletionSource<bool> ready;

        public EngineHost(string engineDirectory) { directory = engineDirectory; }

        private string ExecutablePath { get { return Path.Combine(directory, "vc-rs.exe"); } }

        public bool Available { get { return File.Exists(ExecutablePath); } }

        public bool IsRunning {
            get {
                Process current = process;
                try { return current != null && !current.HasExited; } catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Stops a previous run, then starts the engine; it prints "ready" once audio flows.
        /// </summary>
        public void Start(string model, string input, string output, int blockMs, int pitch, double volume) {
            Stop();
            RequireEngine();
            string arguments = string.Format(CultureInfo.InvariantCulture, "--model {0} --input {1} --output {2} --block-ms {3} --pitch {4} --volume {5:0.00}", Quote(model), Quote(input), Quote(output), blockMs, pitch, volume);
            var signal = new TaskCompletionSource<bool>();
            var engine = new Process { StartInfo = StartInfo(arguments), EnableRaisingEvents = true };
            engine.OutputDataReceived += (sender, e) => { if (e.Data == null) signal.TrySetResult(false); else if (e.Data.Trim() == "ready") signal.TrySetResult(true); };
            engine.Exited += (sender, e) => signal.TrySetResult(false);
            try { engine.Start(); } catch (Exception error) {
                engine.Dispose();
                throw new InvalidOperationException("Rust 引擎启动失败：" + error.Message);
            }
            engine.BeginOutputReadLine();
            process = engine;
            ready = signal;
        }

        /// <summary>
        /// True once the engine reports ready; false when it exits first, or after 60 seconds, when
        /// it is stopped.
        /// </summary>
        public async Task<bool> WaitReadyAsync() {
            Process started = process;
            TaskCompletionSource<bool> signal = ready;
            if (signal == null) return false;
            Task finished = await Task.WhenAny(signal.Task, Task.Delay(TimeSpan.FromSeconds(60)));
            if (finished == signal.Task && signal.Task.Result) return true;
            // Only the run waited for is ended, never one started since; after its output closes
            // it may still be exiting.
            Kill(started);
            return false;
        }

        public void Stop() { Kill(process); }

        private static void Kill(Process run) {
            if (run == null) return;
            try {
                if (!run.HasExited) run.Kill();
                run.WaitForExit();
            } catch (InvalidOperationException) {
            } catch (Win32Exception) {
            }
        }

        /// <summary>
        /// Converts one WAV file with the given model; a failure throws with the engine's error
        /// output.
        /// </summary>
        public void ConvertWav(string model, string source, string target) {
            RequireEngine();
            ProcessStartInfo info = StartInfo("--convert --model " + Quote(model) + " --in " + Quote(source) + " --out " + Quote(target));
            info.RedirectStandardError = true;
            using (Process conversion = Process.Start(info)) {
                conversion.OutputDataReceived += (sender, e) => { };
                conversion.BeginOutputReadLine();
                string errors = conversion.StandardError.ReadToEnd();
                conversion.WaitForExit();
                if (conversion.ExitCode != 0 || !File.Exists(target)) throw new InvalidOperationException(Localization.T("试听转换失败：", "Preview conversion failed: ") + errors.Trim());
            }
        }

        // Like the start failure in Start, the Chinese text is one that NativeController.Friendly
        // recognises; the English one passes through it unchanged.
        private void RequireEngine() {
            if (!Available) throw new InvalidOperationException(Localization.T("引擎文件缺失：请完整保留 vc-rs 文件夹后重开。", "Voice engine files are missing. Keep the complete vc-rs folder, then reopen the app."));
        }

        private ProcessStartInfo StartInfo(string arguments) {
            return new ProcessStartInfo(ExecutablePath, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WorkingDirectory = directory };
        }

        private static string Quote(string value) { return "\"" + value + "\""; }
    }
}
