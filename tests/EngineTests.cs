using System;
using System.IO;
using System.Text;
using Xunit;

namespace VoiceChangerNative.Tests {
    /// <summary>
    /// Voice changing, preview and model import through the engine and converter stand-ins, laid
    /// out as NativeController finds them.
    /// </summary>
    public class EngineTests {
        [Fact]
        public void VoiceChangingStartsAndStops() {
            string root = TestRoot.Installed();
            var engine = new EngineHost(Path.Combine(root, "vc-rs"));
            string model = new VoiceStore(root).ModelPath("steady");
            engine.Start(model, "Microphone (Stub Audio)", "CABLE Input (VB-Audio Virtual", 300, -3, 0.7);
            try {
                Assert.True(engine.WaitReadyAsync().Result);
                Assert.True(engine.IsRunning);
                // A restart, as a voice, volume or pitch change does, replaces the running engine.
                engine.Start(model, "Microphone (Stub Audio)", "CABLE Input (VB-Audio Virtual", 300, 5, 1.0);
                Assert.True(engine.WaitReadyAsync().Result);
            } finally { engine.Stop(); }
            Assert.False(engine.IsRunning);
        }

        [Fact]
        public void AnEngineThatExitsBeforeReadyIsNotReady() {
            string root = TestRoot.Installed();
            var engine = new EngineHost(Path.Combine(root, "vc-rs"));
            engine.Start(Path.Combine(root, "models", "missing.onnx"), "Microphone (Stub Audio)", "Speakers (Stub Audio)", 300, 0, 0.5);
            Assert.False(engine.WaitReadyAsync().Result);
            Assert.False(engine.IsRunning);
        }

        [Fact]
        public void WithoutTheEngineFilesNothingStarts() {
            string root = TestRoot.NewFolder();
            var engine = new EngineHost(Path.Combine(root, "vc-rs"));
            Assert.False(engine.Available);
            var error = Assert.Throws<InvalidOperationException>(() => engine.Start("voice.onnx", "Microphone", "Speakers", 300, 0, 0.7));
            Assert.Contains("引擎文件缺失", error.Message);
            Assert.False(engine.IsRunning);
            engine.Stop();
            // An English user is told in English, here by the preview.
            Localization.Initialize(TestRoot.NewFolder());
            Localization.SetLanguage("en");
            try {
                error = Assert.Throws<InvalidOperationException>(() => engine.ConvertWav("voice.onnx", "source.wav", "target.wav"));
                Assert.StartsWith("Voice engine files are missing.", error.Message);
            } finally { Localization.SetLanguage("zh"); }
        }

        [Fact]
        public void APreviewIsTheSourceConvertedWithTheVoice() {
            string root = TestRoot.Installed(), target = Path.Combine(TestRoot.NewFolder(), "preview.wav");
            var engine = new EngineHost(Path.Combine(root, "vc-rs"));
            engine.ConvertWav(new VoiceStore(root).ModelPath("steady"), Path.Combine(root, "assets", "preview-source.wav"), target);
            byte[] head = new byte[4];
            using (var file = File.OpenRead(target)) file.Read(head, 0, 4);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(head));

            string failed = Path.Combine(TestRoot.NewFolder(), "failed.wav");
            var error = Assert.Throws<InvalidOperationException>(() => engine.ConvertWav(Path.Combine(root, "models", "gone.onnx"), Path.Combine(root, "assets", "preview-source.wav"), failed));
            Assert.Contains("gone.onnx", error.Message);
            Assert.False(File.Exists(failed));
        }

        [Fact]
        public void AnImportedModelIsConvertedAndListedUnderItsLabel() {
            string root = TestRoot.Installed(), source = TestRoot.NewFolder();
            string pth = Path.Combine(source, "Bright Voice!.pth"), index = Path.Combine(source, "added.index");
            File.WriteAllText(pth, "weights");
            File.WriteAllText(index, "index");
            var voices = new VoiceStore(root);
            string target;
            string name = voices.ImportModel(pth, "Bright Voice!", index, out target);
            Assert.Equal("Bright Voice", name);
            Assert.True(File.Exists(Path.Combine(root, "models", name, name + ".index")));
            string status;
            Assert.True(new ConverterHost(root).Convert(target, Path.ChangeExtension(target, ".onnx"), out status));
            Assert.Contains(voices.List(), voice => voice.Name == "Bright Voice" && voice.Label == "Bright Voice!");
            Assert.Equal(Path.ChangeExtension(target, ".onnx"), voices.ModelPath(name));

            Assert.Throws<InvalidOperationException>(() => voices.ImportModel(pth, "Bright Voice", "", out target));
            Assert.Throws<InvalidOperationException>(() => voices.ImportModel(pth, "?!", "", out target));
        }

        [Fact]
        public void AModelTheConverterCannotReadIsReported() {
            string root = TestRoot.Installed(), empty = Path.Combine(TestRoot.NewFolder(), "empty.pth");
            File.WriteAllText(empty, "");
            var converter = new ConverterHost(root);
            string status;
            Assert.False(converter.Convert(empty, Path.ChangeExtension(empty, ".onnx"), out status));
            Assert.Contains("empty.pth", status);
            Assert.False(converter.Validate(empty, out status));
            Assert.False(new ConverterHost(TestRoot.NewFolder()).Convert(empty, Path.ChangeExtension(empty, ".onnx"), out status));
        }
    }
}
