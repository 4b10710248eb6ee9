using System;
using System.IO;
using System.Text;
using Xunit;

namespace VoiceChangerNative.Tests {
    /// <summary>
    /// What the program keeps on disk: server settings, the main window's choices, the language
    /// and the voices.
    /// </summary>
    public class StoreTests {
        [Fact]
        public void ServerSettingsSurviveARestartAndABlankServerFallsBackToTheDefault() {
            string folder = TestRoot.NewFolder();
            ServerConfig config = ServerConfig.Load(folder);
            config.Server = "https://licence.test"; config.User = "小明"; config.DevLocal = true;
            config.Save();
            ServerConfig reloaded = ServerConfig.Load(folder);
            Assert.Equal("https://licence.test", reloaded.Server);
            Assert.Equal("小明", reloaded.User);
            Assert.True(reloaded.DevLocal);

            File.WriteAllText(Path.Combine(folder, "服务器.json"), "{\"server\": \"  \", \"user\": \"amy\"}", Encoding.UTF8);
            ServerConfig blank = ServerConfig.Load(folder);
            Assert.Equal(ServerConfig.DefaultServer, blank.Server);
            Assert.Equal("amy", blank.User);
        }

        [Fact]
        public void SavedChoicesDropDspVoicesAndClampVolumeAndPitch() {
            string folder = TestRoot.NewFolder();
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"SelectedVoice\":\"dsp:robot\",\"Favorites\":[\"ai:steady\",\"DSP:echo\"],\"Volume\":1.5,\"Pitch\":-20,\"OutputName\":\"CABLE Input\"}");
            var store = new SettingsStore(folder);
            UserSettings settings = store.Load();
            Assert.Equal("", settings.SelectedVoice);
            Assert.Equal(new[] { "ai:steady" }, settings.Favorites);
            Assert.Equal(1.0, settings.Volume);
            Assert.Equal(-12, settings.Pitch);

            settings.Favorites.Add("ai:bright"); settings.SelectedVoice = "ai:bright";
            Assert.True(store.Save(settings));
            UserSettings reloaded = store.Load();
            Assert.Equal(new[] { "ai:steady", "ai:bright" }, reloaded.Favorites);
            Assert.Equal("ai:bright", reloaded.SelectedVoice);
            Assert.Equal("CABLE Input", reloaded.OutputName);
        }

        [Fact]
        public void TheLanguageChoiceSurvivesARestart() {
            string folder = TestRoot.NewFolder();
            Localization.Initialize(folder);
            Localization.SetLanguage("zh");
            Localization.SetLanguage("en");
            Localization.Initialize(folder);
            Assert.Equal("en", Localization.CurrentLanguage);
            Assert.Equal("Settings", Localization.T("设置", "Settings"));
            Localization.SetLanguage("zh");
            Localization.Initialize(folder);
            Assert.Equal("设置", Localization.T("设置", "Settings"));
        }

        [Fact]
        public void VoicesAreListedByFolderNameWithTheirLabels() {
            string root = TestRoot.NewFolder();
            string models = Path.Combine(root, "models");
            Directory.CreateDirectory(Path.Combine(models, "b-voice"));
            File.WriteAllText(Path.Combine(models, "b-voice", "b-voice.onnx"), "model");
            File.WriteAllText(Path.Combine(models, "b-voice", "标签.json"), "{\"label\": \"沉稳男声\"}", Encoding.UTF8);
            Directory.CreateDirectory(Path.Combine(models, "a-voice"));
            File.WriteAllText(Path.Combine(models, "a-voice", "a-voice.onnx"), "model");
            Directory.CreateDirectory(Path.Combine(models, "unfinished"));
            File.WriteAllText(Path.Combine(models, "unfinished", "unfinished.pth"), "weights");

            var store = new VoiceStore(root);
            var voices = store.List();
            Assert.Equal(new[] { "a-voice", "b-voice" }, voices.ConvertAll(voice => voice.Name));
            Assert.Equal(new[] { "a-voice", "沉稳男声" }, voices.ConvertAll(voice => voice.Label));
            Assert.Equal(Path.Combine(models, "b-voice", "b-voice.onnx"), store.ModelPath("b-voice"));
            var missing = Assert.Throws<InvalidOperationException>(() => store.ModelPath("unfinished"));
            Assert.Matches("模型|model", missing.Message);
        }

        [Fact]
        public void MalformedJsonOrAnythingButAnObjectParsesAsNull() {
            Assert.Null(Json.ParseObject("{\"stage\": train, \"progress\": 40}"));
            Assert.Null(Json.ParseObject("[1, 2]"));
            Assert.Null(Json.ParseObject(null));
            Assert.Equal("a\"b", Json.ParseObject("{\"label\": " + Json.Quote("a\"b") + "}")["label"]);
        }

        [Fact]
        public void MicrophoneNamesAreTrimmedAndEmptyLongOrReservedNamesRefused() {
            Assert.Throws<ArgumentException>(() => MicRenamer.ValidateName("   "));
            Assert.Throws<ArgumentException>(() => MicRenamer.ValidateName(new string('a', 41)));
            Assert.Throws<ArgumentException>(() => MicRenamer.ValidateName("Voice/Mic"));
            Assert.Throws<ArgumentException>(() => MicRenamer.ValidateName("Voice\tMic"));
            Assert.Equal(new string('a', 40), MicRenamer.ValidateName(" " + new string('a', 40) + " "));
        }
    }
}
