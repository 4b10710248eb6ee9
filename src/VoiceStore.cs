using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceChangerNative {
    /// <summary>
    /// The cloned and imported voices: one folder under models/ each, holding an .onnx and
    /// optionally 标签.json with the label shown.
    /// </summary>
    public sealed class VoiceStore {
        private readonly string modelsDirectory;

        public VoiceStore(string root) { modelsDirectory = Path.Combine(root, "models"); }

        /// <summary>
        /// Folders holding an .onnx, ordered by name; each voice carries only Name and Label.
        /// </summary>
        public List<VoiceInfo> List() {
            var voices = new List<VoiceInfo>();
            if (!Directory.Exists(modelsDirectory)) return voices;
            string[] folders = Directory.GetDirectories(modelsDirectory);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders) {
                if (Directory.GetFiles(folder, "*.onnx").Length == 0) continue;
                string name = Path.GetFileName(folder);
                voices.Add(new VoiceInfo { Name = name, Label = ReadLabel(folder) ?? name });
            }
            return voices;
        }

        public string ModelPath(string name) {
            string folder = Path.Combine(modelsDirectory, name ?? "");
            string[] models = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.onnx") : new string[0];
            if (models.Length == 0) throw new InvalidOperationException(Localization.T("找不到这个声音的模型文件：", "Voice model file not found: ") + name);
            Array.Sort(models, StringComparer.Ordinal);
            return models[0];
        }

        /// <summary>
        /// Copies a .pth (and its optional index) into a new voice folder named after the label,
        /// cleaned as clone names are, and returns that name. The caller converts the copy.
        /// </summary>
        public string ImportModel(string pthPath, string label, string indexPath, out string pthTarget) {
            string name = Regex.Replace(label ?? "", @"[^\w\-. ]+", "").Trim();
            if (name.Length == 0) throw new InvalidOperationException(Localization.T("模型名称无效，请先给文件改个名字。", "The model name is invalid. Rename the file first."));
            string folder = Path.Combine(modelsDirectory, name);
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0) throw new InvalidOperationException(Localization.T("已存在同名声音：", "A voice with this name already exists: ") + name);
            pthTarget = Path.Combine(folder, name + ".pth");
            try {
                Directory.CreateDirectory(folder);
                File.Copy(pthPath, pthTarget);
                if (!string.IsNullOrEmpty(indexPath)) File.Copy(indexPath, Path.Combine(folder, name + ".index"));
                File.WriteAllText(Path.Combine(folder, "标签.json"), "{\"label\": " + Json.Quote(label) + "}", Encoding.UTF8);
            } catch (Exception) {
                // A half-copied voice is removed, so the name stays free for another try.
                try { Directory.Delete(folder, true); } catch (Exception) { }
                throw;
            }
            return name;
        }

        private static string ReadLabel(string folder) {
            try {
                Dictionary<string, object> values = Json.ParseObject(File.ReadAllText(Path.Combine(folder, "标签.json"), Encoding.UTF8));
                object label;
                if (values != null && values.TryGetValue("label", out label) && !string.IsNullOrWhiteSpace(Convert.ToString(label))) return Convert.ToString(label);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            return null;
        }
    }
}
