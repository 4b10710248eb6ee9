using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VoiceChangerNative {
    /// <summary>
    /// The converter program (converter/converter.exe): clones voices (started by
    /// NativeController), converts imported .pth models to ONNX and validates them.
    /// </summary>
    public sealed class ConverterHost {
        private readonly string root;

        public ConverterHost(string appRoot) { root = appRoot; }

        public string ExecutablePath { get { return Path.Combine(root, "converter", "converter.exe"); } }

        public bool Available { get { return File.Exists(ExecutablePath); } }

        /// <summary>
        /// True when the tool exits with 0 and the .onnx exists; status is its last output line.
        /// </summary>
        public bool Convert(string pth, string onnx, out string status) {
            return Run("--convert \"" + pth + "\" --out \"" + onnx + "\"", out status) && File.Exists(onnx);
        }

        public bool Validate(string pth, out string check) { return Run("--validate \"" + pth + "\"", out check); }

        // A tool that cannot start counts as a failure, with the reason as its last line.
        private bool Run(string arguments, out string lastLine) {
            string last = "";
            try {
                var info = new ProcessStartInfo(ExecutablePath, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                using (var tool = new Process { StartInfo = info }) {
                    DataReceivedEventHandler keep = (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data.Trim(); };
                    tool.OutputDataReceived += keep;
                    tool.ErrorDataReceived += keep;
                    tool.Start();
                    tool.BeginOutputReadLine();
                    tool.BeginErrorReadLine();
                    // Without a timeout this also waits until both streams have been read to the end.
                    tool.WaitForExit();
                    lastLine = last;
                    return tool.ExitCode == 0;
                }
            } catch (Exception error) {
                lastLine = error.Message;
                return false;
            }
        }
    }
}
