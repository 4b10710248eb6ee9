/*
 * Runs the main voice-changer window. It loads saved settings, lists audio devices and cloned
 * voices, starts and stops a realtime engine, plays converted previews, renames virtual
 * microphones and runs a converter process that clones or imports voices. Handlers wired here for
 * MainView, SettingsView and AddVoiceView all change one shared set of flags (initializing,
 * running, loading, busy, previewPending, renaming, closing, authorizationSuspended) and then call
 * RenderState to work out which controls are enabled. After the constructor, InitializeAsync must
 * run before the engine can start. The window's Closing handler runs ShutdownAsync before the
 * window may actually close.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace VoiceChangerNative
{
    /// <summary>
    /// UI events and DispatcherTimer ticks run on the dispatcher thread, and awaits inside them
    /// resume there, so the flags need no locking. Slow work goes through Task.Run. Converter
    /// output arrives on process event threads and is marshalled back with Dispatcher.BeginInvoke
    /// in HandleCloneLine.
    /// </summary>
    public sealed class NativeController
    {
        readonly MainView view;
        readonly SettingsStore store;
        readonly string dataDirectory;
        readonly string appRoot;
        /// <summary>
        /// Busy is checked together with the renaming flag, so the rename controls stay locked
        /// while either reports work in progress.
        /// </summary>
        readonly MicRenamer renamer = new MicRenamer();
        readonly UserSettings settings;
        readonly EngineHost engine;
        readonly VoiceStore voicesStore;
        readonly ConverterHost converter;
        /// <summary>
        /// The voice and device lists are cleared and refilled in place, never replaced. Views
        /// receive ToArray copies, so a refresh does not change a list a combo box is already
        /// showing.
        /// </summary>
        readonly List<VoiceInfo> voices = new List<VoiceInfo>();
        readonly List<DeviceInfo> inputs = new List<DeviceInfo>();
        readonly List<DeviceInfo> outputs = new List<DeviceInfo>();
        readonly List<VirtualMicrophoneInfo> microphones = new List<VirtualMicrophoneInfo>();
        /// <summary>
        /// Ticks every 400 ms once InitializeAsync succeeds, so PollAsync can notice when the
        /// engine exits on its own.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer poll = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Debounce timer for volume and pitch. Every slider change restarts it, and only its
        /// single tick 150 ms after the last change restarts a running engine.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer volumeDelay = new System.Windows.Threading.DispatcherTimer();
        readonly MediaPlayer player = new MediaPlayer();
        /// <summary>
        /// Pending deletions of played preview files. Finished tasks are pruned on each
        /// StopPreview, and ShutdownAsync awaits whatever remains.
        /// </summary>
        readonly List<Task> previewCleanupTasks = new List<Task>();
        VoiceInfo selected;
        /// <summary>
        /// True until InitializeAsync finishes. RefreshDevicesAsync also sets it again for a short
        /// time. While it is set, the selection and slider handlers ignore changes made by code, so
        /// those changes do not overwrite saved settings.
        /// </summary>
        bool initializing = true;
        bool connected;
        bool running;
        bool loading;
        /// <summary>
        /// True from the start of a preview until StopPreview runs, covering both conversion and
        /// playback. RenderState uses it to lock the start button.
        /// </summary>
        bool remotePreview;
        /// <summary>
        /// Re-entrancy guard, because timer ticks and explicit calls can overlap with an unfinished
        /// PollAsync.
        /// </summary>
        bool polling;
        /// <summary>
        /// Set while a start, stop or restart is in progress. Most entry points return early while
        /// it is true.
        /// </summary>
        bool busy;
        bool previewPending;
        bool playing;
        bool favoritesOnly;
        bool closing;
        bool canClose;
        bool authorizationSuspended;
        /// <summary>
        /// Incremented by every StopPreview and every new preview. A conversion compares its
        /// captured value with the current one to know whether its result is still wanted.
        /// </summary>
        int previewGeneration;
        string previewFile;
        bool renaming;
        /// <summary>
        /// The device names used by the last successful engine start. RestartEngineAsync falls back
        /// to them when the current selection is missing or is a placeholder.
        /// </summary>
        string lastStartInput;
        string lastStartOutput;
        /// <summary>
        /// Shown in the rename area when no virtual microphone is selected. Until the first read
        /// finishes it holds the reading message.
        /// </summary>
        string microphoneNameError = Localization.T("正在读取虚拟麦克风…", "Reading virtual microphones…");

        /// <summary>
        /// Settings are loaded before the sliders are assigned, and the sliders get their values
        /// before ValueChanged handlers are attached. Even so, initializing stays true, so no
        /// handler can save during setup.
        /// </summary>
        public NativeController(MainView window, string rootDirectory, string storageDirectory)
        {
            view = window;
            appRoot = rootDirectory;
            dataDirectory = storageDirectory;
            store = new SettingsStore(dataDirectory);
            settings = store.Load();
            engine = new EngineHost(Path.Combine(appRoot, "vc-rs"));
            voicesStore = new VoiceStore(appRoot);
            converter = new ConverterHost(appRoot);
            view.VolumeSlider.Value = settings.Volume;
            view.PitchSlider.Value = settings.Pitch;
            view.PitchValue.Text = FormatPitch(settings.Pitch);
            // Both real devices and placeholder entries expose Display, which is the text the
            // combo box shows.
            view.InputBox.DisplayMemberPath = "Display";
            view.SearchBox.TextChanged += (s, e) => DrawVoices();
            // Switching between all sounds and favorites stops any preview, then redraws the list
            // with the new filter.
            view.SoundsButton.Click += delegate { favoritesOnly = false; view.SetNavigation(false); StopPreview(); DrawVoices(); };
            view.FavoritesButton.Click += delegate { favoritesOnly = true; view.SetNavigation(true); StopPreview(); DrawVoices(); };
            view.SettingsButton.Click += delegate { OpenSettings(); };
            view.AddButton.Click += delegate { OpenAddVoice(); };
            view.AddVoiceRequested += delegate { OpenAddVoice(); };
            view.RefreshButton.Click += async delegate { await RefreshAsync(); };
            view.InputBox.SelectionChanged += delegate
            {
                // Placeholder entries also pass the type check. They are only set while
                // initializing is true, though, so their empty name is never saved.
                if (!initializing && view.InputBox.SelectedItem is DeviceInfo)
                {
                    settings.InputName = ((DeviceInfo)view.InputBox.SelectedItem).Name;
                    Save();
                }
            };
            // The preview player gets the new volume at once. The engine only picks it up through
            // the debounced restart below.
            view.VolumeSlider.ValueChanged += delegate
            {
                if (initializing) return;
                settings.Volume = view.VolumeSlider.Value;
                player.Volume = settings.Volume;
                Save();
                volumeDelay.Stop(); volumeDelay.Start();
            };
            view.PitchSlider.ValueChanged += delegate
            {
                if (initializing) return;
                // The slider value is rounded to a whole step before it is saved. For example, 2.6
                // becomes 3 and is shown as "+3".
                settings.Pitch = (int)Math.Round(view.PitchSlider.Value);
                view.PitchValue.Text = FormatPitch(settings.Pitch);
                Save();
                volumeDelay.Stop(); volumeDelay.Start();
            };
            view.VoiceChosen += async voice => await ChooseVoiceAsync(voice);
            // The request is ignored while anything else is in flight. ChooseVoiceAsync stops any
            // old preview first, so PreviewAsync always starts a new conversion instead of
            // toggling one off.
            view.VoicePreviewRequested += async voice =>
            {
                if (authorizationSuspended || busy || running || loading || previewPending) return;
                await ChooseVoiceAsync(voice);
                await PreviewAsync();
            };
            // Toggles membership by voice Id. The list is redrawn at once so favorites-only view
            // drops or gains the entry.
            view.VoiceFavoriteRequested += delegate(VoiceInfo voice)
            {
                if (settings.Favorites.Contains(voice.Id)) settings.Favorites.Remove(voice.Id);
                else settings.Favorites.Add(voice.Id);
                Save(); DrawVoices();
            };
            view.PreviewButton.Click += async delegate { await PreviewAsync(); };
            view.StartButton.Click += async delegate { await ToggleAsync(); };
            view.Closing += OnClosing;
            // Natural end of playback goes through StopPreview as well, so the played file is
            // queued for deletion.
            player.MediaEnded += delegate { StopPreview(); RenderState(); };
            player.MediaFailed += delegate { StopPreview(); SetStatus(Localization.T("试听播放失败，请再试一次。", "Preview playback failed. Please try again."), true); RenderState(); };
            poll.Interval = TimeSpan.FromMilliseconds(400);
            poll.Tick += async delegate { await PollAsync(); };
            volumeDelay.Interval = TimeSpan.FromMilliseconds(150);
            // One-shot: the tick stops its own timer, so each burst of slider changes causes at
            // most one restart.
            volumeDelay.Tick += async delegate
            {
                volumeDelay.Stop();
                if (running && !closing) await RestartEngineAsync();
            };
            SetStatus(Localization.T("正在准备声音…", "Preparing voices…"), false);
            RenderState();
        }

        /// <summary>
        /// Order matters: devices come first so the input box is filled, then voices and the
        /// initial selection. Initializing is cleared only after that, then the first poll runs and
        /// the timer starts. Each await is followed by a closing check because the window may close
        /// while it waits. If the engine is unavailable or anything throws, connected stays or
        /// becomes false, and RenderState then keeps the start, preview and refresh controls
        /// disabled.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                if (closing) return;
                connected = engine.Available;
                if (!connected)
                {
                    initializing = false;
                    SetStatus(Localization.T("引擎文件缺失：请完整保留 vc-rs 文件夹后重开。", "Voice engine files are missing. Keep the complete vc-rs folder, then reopen the app."), true);
                    RenderState();
                    return;
                }
                await RefreshDevicesAsync();
                if (closing) return;
                BuildVoices();
                SelectInitialVoice();
                view.CurrentName.Text = selected == null ? Localization.T("未选择声音", "No voice") : selected.Label;
                initializing = false;
                DrawVoices();
                await PollAsync();
                if (!closing) poll.Start();
            }
            catch (Exception exc)
            {
                if (closing) return;
                connected = false;
                initializing = false;
                // The full exception text is kept in LastError, while the status line gets only
                // the shorter Friendly text.
                LastError = exc.ToString();
                SetStatus(Localization.T("初始化失败：", "Initialization failed: ") + Friendly(exc), true);
                RenderState();
            }
        }

        /// <summary>
        /// Rebuilds the voice list from the store. Each Id gets the "ai:" prefix, and the art style
        /// depends on the label. Two labels are pinned to the top. For example, [A, X, S], where S
        /// is the steady label and X the second pinned label, becomes [S, A, X] after the first
        /// move and [S, X, A] after the second.
        /// </summary>
        void BuildVoices()
        {
            voices.Clear();
            foreach (VoiceInfo item in voicesStore.List())
            {
                voices.Add(new VoiceInfo { Id = "ai:" + item.Name, Name = item.Name, Label = item.Label, Mode = "ai", Art = item.Label == "沉稳男声" ? "stones" : item.Label == "雷军" ? "bars" : "wave" });
            }
            VoiceInfo steady = voices.FirstOrDefault(voice => voice.Label == "沉稳男声");
            if (steady != null)
            {
                voices.Remove(steady);
                voices.Insert(0, steady);
            }
            VoiceInfo leiJun = voices.FirstOrDefault(voice => voice.Label == "雷军");
            if (leiJun != null && !ReferenceEquals(steady, leiJun))
            {
                voices.Remove(leiJun);
                // Goes to index 1 only when the steady voice really sits at index 0. Otherwise it
                // takes the top slot itself.
                voices.Insert(voices.Count > 0 && voices[0].Label == "沉稳男声" ? 1 : 0, leiJun);
            }
        }

        /// <summary>
        /// Fallback chain: the saved Id, then the steady label, then the first voice. With no
        /// voices, selected is null and the saved Id becomes empty. Settings are written only when
        /// the value changes, which avoids a save on every refresh.
        /// </summary>
        void SelectInitialVoice()
        {
            selected = voices.FirstOrDefault(voice => voice.Id == settings.SelectedVoice)
                ?? voices.FirstOrDefault(voice => voice.Label == "沉稳男声")
                ?? voices.FirstOrDefault();
            string next = selected == null ? "" : selected.Id;
            if (settings.SelectedVoice != next) { settings.SelectedVoice = next; Save(); }
        }

        /// <summary>
        /// Keeps voices whose Label contains the trimmed query, ignoring case, and in favorites
        /// mode only those whose Id is a favorite. The empty-list message is chosen in this order:
        /// no voices at all, then no search match, then no favorites, then a general message.
        /// Favorites are passed as a new HashSet, so the view gets its own copy.
        /// </summary>
        void DrawVoices()
        {
            if (view.SearchBox == null) return;
            string query = view.SearchBox.Text.Trim();
            List<VoiceInfo> shown = voices.Where(voice =>
                (query.Length == 0 || voice.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) &&
                (!favoritesOnly || settings.Favorites.Contains(voice.Id))).ToList();
            string empty = voices.Count == 0 ? Localization.T("还没有克隆音色。点右上角「克隆声音」，录制或选择 WAV 语音开始克隆。", "No cloned voices yet. Select Clone voice, then record or choose a WAV sample to start.") : query.Length > 0 ? Localization.T("没有找到匹配的声音。", "No matching voices found.") : favoritesOnly ? Localization.T("还没有收藏声音。", "No favorite voices yet.") : Localization.T("没有可显示的声音。", "No voices to display.");
            view.RenderVoices(shown, selected == null ? "" : selected.Id, new HashSet<string>(settings.Favorites), empty);
        }

        /// <summary>
        /// Ignored while busy, so a switch cannot interrupt a start or stop. When the engine is
        /// running or preparing, it is restarted so the new model takes effect.
        /// </summary>
        async Task ChooseVoiceAsync(VoiceInfo voice)
        {
            if (voice == null || busy || closing) return;
            StopPreview();
            selected = voice;
            settings.SelectedVoice = voice.Id;
            Save();
            view.CurrentName.Text = voice.Label;
            DrawVoices();
            if (running || loading) await RestartEngineAsync();
        }

        /// <summary>
        /// Stops the engine, then starts it again with the current voice, pitch and volume. An
        /// input with Id below 0 is a placeholder, and an output name no longer in outputs is
        /// treated as gone. In both cases the names from the last successful start are used. Busy
        /// is cleared before PollAsync so the poll can report the new running state. Errors are
        /// shown, not thrown.
        /// </summary>
        async Task RestartEngineAsync()
        {
            if (busy || closing || selected == null) return;
            busy = true; RenderState(); SetStatus(Localization.T("正在切换…", "Switching…"), false);
            try
            {
                engine.Stop();
                DeviceInfo input = view.InputBox.SelectedItem as DeviceInfo;
                string inputName = input != null && input.Id >= 0 ? input.Name : lastStartInput;
                string outputName = outputs.FirstOrDefault(device => device.Name == settings.OutputName) != null ? settings.OutputName : lastStartOutput;
                await StartEngineAsync(selected, inputName, outputName);
            }
            catch (Exception exc) { SetStatus(Friendly(exc), true); }
            finally { busy = false; }
            await PollAsync();
        }

        /// <summary>
        /// Throws when authorization is suspended or a device name is empty; every caller catches
        /// and shows the message. Loading stays true while the engine gets ready, and RenderState
        /// offers cancel meanwhile. The device names are remembered only after readiness is
        /// confirmed, so a failed start keeps the previous fallbacks.
        /// </summary>
        async Task StartEngineAsync(VoiceInfo voice, string inputName, string outputName)
        {
            bool ready = false;
            if (authorizationSuspended) throw new InvalidOperationException(Localization.T("授权已失效，请重新登录。", "Authorization is no longer valid. Sign in again."));
            if (string.IsNullOrEmpty(inputName) || string.IsNullOrEmpty(outputName)) throw new InvalidOperationException(Localization.T("请先选择麦克风与播放设备。", "Choose a microphone and playback device first."));
            string onnx = voicesStore.ModelPath(voice.Name);
            loading = true; RenderState();
            try
            {
                engine.Start(onnx, inputName, outputName, 300, settings.Pitch, settings.Volume);
                ready = await engine.WaitReadyAsync();
                if (!ready) throw new InvalidOperationException(Localization.T("引擎未能启动，请重试。", "The engine could not start. Please try again."));
                lastStartInput = inputName; lastStartOutput = outputName;
            }
            finally { loading = false; if (!closing) RenderState(); }
        }

        /// <summary>
        /// The old initializing value is saved and restored in finally. While the input box is
        /// refilled, its SelectionChanged handler cannot overwrite settings.InputName. Names
        /// returned by MicRenamer.ExcludedInputNames are left out of the inputs, and each endpoint
        /// is copied into a new DeviceInfo.
        /// </summary>
        async Task RefreshDevicesAsync()
        {
            if (closing) return;
            view.RefreshButton.IsEnabled = false;
            bool previousInitializing = initializing;
            initializing = true;
            try
            {
                try
                {
                    HashSet<string> excludedInputNames = MicRenamer.ExcludedInputNames();
                    inputs.Clear(); outputs.Clear();
                    foreach (DeviceInfo input in AudioEndpoints.Inputs())
                    {
                        if (excludedInputNames.Contains(input.Name)) continue;
                        inputs.Add(new DeviceInfo { Id = input.Id, Name = input.Name, Display = input.Display, IsVirtualOutput = false });
                    }
                    foreach (DeviceInfo output in AudioEndpoints.Outputs()) outputs.Add(new DeviceInfo { Id = output.Id, Name = output.Name, Display = output.Display, IsVirtualOutput = output.IsVirtualOutput });
                    // With no inputs, the box gets one placeholder with Id -1 and an empty name.
                    // ToggleAsync and RestartEngineAsync both treat Id below 0 as no microphone.
                    view.InputBox.ItemsSource = inputs.Count == 0 ? new[] { new DeviceInfo { Id = -1, Name = "", Display = Localization.T("未连接麦克风", "No microphone connected") } } : inputs.ToArray();
                    string defaultInput = AudioEndpoints.DefaultInputName();
                    DeviceInfo savedInput = inputs.FirstOrDefault(device => device.Name == settings.InputName);
                    // Input choice: the saved name, then the system default input, then the first
                    // listed. Only null when inputs is empty.
                    DeviceInfo selectedInput = savedInput ?? inputs.FirstOrDefault(device => device.Name == defaultInput) ?? inputs.FirstOrDefault();
                    view.InputBox.SelectedItem = selectedInput;
                    // Selecting index 0 shows the placeholder when no real input exists.
                    if (selectedInput == null) view.InputBox.SelectedIndex = 0;
                    DeviceInfo savedOutput = outputs.FirstOrDefault(device => device.Name == settings.OutputName);
                    // Output choice: the saved name, then a virtual output whose name lacks
                    // "16ch", then any virtual output, then the first device. The result is
                    // written to settings without calling Save here.
                    DeviceInfo selectedOutput = savedOutput ?? outputs.FirstOrDefault(device => device.IsVirtualOutput && device.Name.IndexOf("16ch", StringComparison.OrdinalIgnoreCase) < 0) ?? outputs.FirstOrDefault(device => device.IsVirtualOutput) ?? outputs.FirstOrDefault();
                    if (selectedOutput != null) settings.OutputName = selectedOutput.Name;
                    // The status is left alone while the engine runs or prepares, so a refresh
                    // cannot hide the active message.
                    if (!running && !loading) SetStatus(inputs.Count == 0 ? Localization.T("先接好麦克风，再点右侧刷新按钮。", "Connect a microphone, then use the refresh button.") : Localization.T("选好声音，再点开始", "Choose a voice, then start."), false, false, inputs.Count == 0);
                    await RefreshMicrophoneNamesAsync();
                }
                catch (Exception) { inputs.Clear(); outputs.Clear(); view.InputBox.ItemsSource = new[] { new DeviceInfo { Id = -1, Name = "", Display = Localization.T("设备读取失败", "Unable to read devices") } }; view.InputBox.SelectedIndex = 0; SetStatus(Localization.T("没能读取设备，请刷新后再试。", "Unable to read devices. Refresh and try again."), true); }
            }
            finally { initializing = previousInitializing; if (!closing) { view.RefreshButton.IsEnabled = true; RenderState(); } }
        }

        /// <summary>
        /// Rebuilds voices after devices, so a newly cloned or imported model appears. The running
        /// engine is not restarted.
        /// </summary>
        async Task RefreshAsync()
        {
            await RefreshDevicesAsync();
            if (closing) return;
            try
            {
                BuildVoices(); SelectInitialVoice();
                view.CurrentName.Text = selected == null ? Localization.T("未选择声音", "No voice") : selected.Label;
                DrawVoices();
                if (selected == null) SetStatus(Localization.T("还没有克隆音色。点右上角「克隆声音」，录制或选择 WAV 语音开始克隆。", "No cloned voices yet. Select Clone voice, then record or choose a WAV sample to start."), false, false, true);
            }
            catch (Exception exc) { SetStatus(Friendly(exc), true); }
            finally { if (!closing) RenderState(); }
        }

        /// <summary>
        /// Does its work synchronously. The awaited completed task only keeps the async signature,
        /// so callers resume at once. A read error clears the candidate list and stores a message
        /// for the rename area.
        /// </summary>
        async Task RefreshMicrophoneNamesAsync()
        {
            try
            {
                microphones.Clear();
                foreach (VirtualMicrophoneInfo microphone in MicRenamer.ListCandidates()) microphones.Add(microphone);
                // A successful read starts from an empty message; with no cable it tells so.
                microphoneNameError = microphones.Count == 0 ? Localization.T("未找到可改名的虚拟麦克风。", "No virtual microphone is available to rename.") : "";
            }
            catch (Exception) { microphones.Clear(); microphoneNameError = Localization.T("暂时无法读取虚拟麦克风，请刷新设备。", "Unable to read virtual microphones. Refresh devices and try again."); }
            // Already completed, so this await never yields.
            await Task.FromResult(0);
        }

        /// <summary>
        /// Loading counts as active, so clicking during preparation stops the engine. That matches
        /// the cancel text PollAsync shows. Starting needs a real input (Id 0 or above) and an
        /// output whose saved name is still in the current outputs list. Failures surface only
        /// through the status line.
        /// </summary>
        async Task ToggleAsync()
        {
            if (authorizationSuspended || !connected || busy || closing) return;
            bool active = running || loading;
            if (!active && inputs.Count == 0) return;
            StopPreview(); busy = true; RenderState();
            try
            {
                if (active)
                {
                    engine.Stop(); running = false;
                    SetStatus(Localization.T("已停止。", "Stopped."), false);
                }
                else
                {
                    DeviceInfo input = view.InputBox.SelectedItem as DeviceInfo;
                    if (input == null || input.Id < 0) throw new InvalidOperationException(Localization.T("请先选择麦克风。", "Choose a microphone first."));
                    DeviceInfo output = outputs.FirstOrDefault(device => device.Name == settings.OutputName);
                    if (output == null) throw new InvalidOperationException(Localization.T("请先在设置中选择播放设备。", "Choose a playback device in Settings first."));
                    SetStatus(Localization.T("正在开启…", "Starting…"), false);
                    await StartEngineAsync(selected, input.Name, output.Name);
                }
            }
            catch (Exception exc) { SetStatus(Friendly(exc), true); }
            finally { busy = false; }
            await PollAsync();
        }

        /// <summary>
        /// A second click while converting or playing only stops the preview. The model converts
        /// the bundled preview-source.wav on a pool thread into a new file under previews.
        /// Conversion errors come back as a message, not as an exception. The catch reports only
        /// when this preview is still the current generation, so a preview that was stopped or
        /// replaced stays silent.
        /// </summary>
        async Task PreviewAsync()
        {
            if (authorizationSuspended) return;
            if (playing || previewPending) { StopPreview(); RenderState(); return; }
            if (!connected || running || loading || remotePreview || selected == null || closing) return;
            // Taking a new generation here marks any older conversion that is still running as out
            // of date.
            int generation = ++previewGeneration;
            previewPending = true; remotePreview = true;
            view.PreviewText.Text = Localization.T("正在准备…", "Preparing…");
            RenderState();
            try
            {
                string source = Path.Combine(appRoot, "assets", "preview-source.wav");
                if (!File.Exists(source)) throw new InvalidOperationException(Localization.T("内置试听音频不可用。", "The built-in preview audio is unavailable."));
                string onnx = voicesStore.ModelPath(selected.Name);
                string dir = Path.Combine(dataDirectory, "previews");
                Directory.CreateDirectory(dir);
                // The "N" format gives 32 hex digits with no hyphens, so every preview has its own
                // file name.
                string target = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".wav");
                string error = await Task.Run(() => { try { engine.ConvertWav(onnx, source, target); return null; } catch (Exception exc) { return exc.Message; } });
                // A stop, a newer preview or shutdown changed the generation while the conversion
                // ran, so this result and its file are discarded.
                if (generation != previewGeneration || closing) { try { File.Delete(target); } catch (Exception) { } return; }
                // A failed conversion may have left a partial file, so it is deleted before the
                // error is raised.
                if (error != null) { try { File.Delete(target); } catch (Exception) { } throw new InvalidOperationException(Localization.T("试听生成失败，请再试一次。", "Preview generation failed. Please try again.")); }
                previewFile = target;
                player.Open(new Uri(target));
                player.Volume = settings.Volume;
                player.Play(); playing = true;
                view.PreviewText.Text = Localization.T("停止试听", "Stop preview");
            }
            catch (Exception exc) { if (generation == previewGeneration) { StopPreview(); SetStatus(Friendly(exc), true); } }
            finally { previewPending = false; if (!closing) RenderState(); }
        }

        /// <summary>
        /// Called before choosing, refreshing, opening dialogs and on shutdown. It resets the
        /// preview button text and moves the played file into the cleanup list.
        /// </summary>
        void StopPreview()
        {
            // Invalidate any in-flight conversion before stopping the player. The
            // delayed file cleanup cannot race and delete an opened replacement.
            previewGeneration++;
            player.Stop(); player.Close(); playing = false; remotePreview = false;
            view.PreviewText.Text = Localization.T("听听效果", "Preview voice");
            if (previewFile != null)
            {
                previewCleanupTasks.RemoveAll(task => task.IsCompleted);
                previewCleanupTasks.Add(DeletePreviewAsync(previewFile));
                previewFile = null;
            }
        }

        /// <summary>
        /// The player may still hold the file open for a moment after Close. An IOException
        /// therefore retries up to 10 times, 100 ms apart, about one second in all. Access denied
        /// gives up at once. If every try fails, the file stays on disk. ConfigureAwait(false) is
        /// fine because nothing here touches the UI.
        /// </summary>
        static async Task DeletePreviewAsync(string path)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { File.Delete(path); return; }
                catch (IOException) { await Task.Delay(100).ConfigureAwait(false); }
                catch (UnauthorizedAccessException) { return; }
            }
        }

        /// <summary>
        /// When running changes from true to false while not loading, busy or suspended, the engine
        /// exited by itself and an error is shown. Otherwise the status follows the current state:
        /// preparing (which can be cancelled) or active. Suspension keeps its own message.
        /// </summary>
        async Task PollAsync()
        {
            if (polling || closing) return;
            polling = true;
            try
            {
                bool old = running;
                running = engine.IsRunning;
                if (old && !running && !loading && !busy && !authorizationSuspended) SetStatus(Localization.T("声音引擎已停止，请重新开始", "The voice engine stopped. Start it again."), true);
                else if (!authorizationSuspended && loading) SetStatus(Localization.T("正在准备声音，点击可取消。", "Preparing the voice. Click to cancel."), false);
                else if (!authorizationSuspended && running) SetStatus(Localization.T("效果已开启，去聊天里说话试试。", "Voice changing is active. Try speaking in your chat app."), false, true);
            }
            finally { polling = false; if (!closing) RenderState(); }
            // Already completed; the method finishes synchronously.
            await Task.FromResult(0);
        }

        /// <summary>
        /// Recomputes every control's enabled state from the flags. Start is enabled to stop or
        /// cancel when active, or when idle with a selected voice and at least one real input.
        /// Preview is disabled during any engine activity. During a preview it stays enabled so a
        /// click can stop it. For example, previewPending sets remotePreview, which disables start
        /// and keeps preview clickable.
        /// </summary>
        void RenderState()
        {
            bool active = running || loading;
            view.SetEngineStatus(connected);
            view.StartButton.IsEnabled = !authorizationSuspended && connected && !busy && !previewPending && !remotePreview && (active || (selected != null && inputs.Count > 0));
            view.StartText.Text = loading ? Localization.T("取消准备", "Cancel preparation") : running ? Localization.T("停止变声", "Stop voice changing") : Localization.T("开始变声", "Start voice changing");
            view.SetStartIcon(loading || running ? "stop" : "play");
            view.PreviewButton.IsEnabled = !authorizationSuspended && connected && selected != null && !active && (!remotePreview || previewPending || playing);
            view.AddButton.IsEnabled = !authorizationSuspended;
            view.InputBox.IsEnabled = inputs.Count > 0 && !active;
            view.RefreshButton.IsEnabled = connected && !active;
            view.SetWaveActive(running || playing);
        }

        /// <summary>
        /// Colour priority is error, then good, then notice, then the neutral grey.
        /// </summary>
        void SetStatus(string text, bool error, bool good = false, bool notice = false)
        {
            view.StatusText.Text = text;
            view.StatusText.Foreground = new MediaSolidColorBrush(error ? MediaColor.FromRgb(211, 85, 105) : good ? MediaColor.FromRgb(37, 151, 87) : notice ? MediaColor.FromRgb(183, 116, 38) : MediaColor.FromRgb(103, 119, 147));
        }

        /// <summary>
        /// Tears down every activity. Each step is wrapped separately so one failure cannot skip
        /// the others. The flags are reset in finally even when engine.Stop throws, and that
        /// failure is added to the message shown. Because authorizationSuspended is set first,
        /// clone output and later start or preview requests are ignored from then on.
        /// </summary>
        public async Task SuspendForAuthorizationAsync(string message)
        {
            authorizationSuspended = true;
            volumeDelay.Stop();
            Exception stopError = null;
            try { engine.Stop(); }
            catch (Exception exc) { stopError = exc; }
            finally { running = false; loading = false; busy = false; try { StopPreview(); } catch (Exception) { } try { if (VoiceRecorder.IsRecording) VoiceRecorder.Stop(Path.Combine(dataDirectory, "clone-input.wav")); } catch (Exception) { } try { CancelClone(); } catch (Exception) { } try { if (cloneDialog != null && cloneDialog.IsVisible) cloneDialog.Close(); } catch (Exception) { } }
            if (stopError != null) message += Localization.T(" 实时引擎未能立即停止，请关闭程序。", " The realtime engine could not be stopped immediately; close Evtaria.");
            SetStatus(message, true);
            await PollAsync();
        }

        /// <summary>
        /// Clears the flag only. A stopped engine or clone stays stopped until the user starts it
        /// again.
        /// </summary>
        public void ResumeAfterAuthorization() { authorizationSuspended = false; if (!closing) { SetStatus(Localization.T("授权已恢复。", "Authorization restored."), false); RenderState(); } }

        /// <summary>
        /// Positive values get an explicit sign: 5 becomes "+5", 0 stays "0", -3 stays "-3".
        /// </summary>
        static string FormatPitch(int pitch) { return pitch <= 0 ? pitch.ToString() : "+" + pitch; }

        void OpenSettings()
        {
            StopPreview();
            SettingsView dialog = CreateSettingsDialog();
            dialog.Owner = view;
            dialog.ShowDialog();
        }

        /// <summary>
        /// The populate closure reads the shared lists again each time, so refresh and rename can
        /// call it to redraw. Choosing an output saves it at once and updates the routing hint.
        /// Close and the window's Closing are both refused while a rename is running.
        /// </summary>
        internal SettingsView CreateSettingsDialog()
        {
            var dialog = new SettingsView();
            Action populate = delegate
            {
                dialog.OutputBox.ItemsSource = outputs.ToArray();
                dialog.OutputBox.DisplayMemberPath = "Display";
                dialog.OutputBox.SelectedItem = outputs.FirstOrDefault(device => device.Name == settings.OutputName);
                dialog.OutputBox.IsEnabled = connected && !running && !loading;
                VirtualMicrophoneInfo previous = dialog.MicrophoneBox.SelectedItem as VirtualMicrophoneInfo;
                dialog.MicrophoneBox.ItemsSource = microphones.ToArray();
                // Candidates are rebuilt on each read, so the previous selection is found again by
                // EndpointId rather than by reference.
                dialog.MicrophoneBox.SelectedItem = previous == null ? null : microphones.FirstOrDefault(item => item.EndpointId == previous.EndpointId);
                if (dialog.MicrophoneBox.SelectedIndex < 0 && microphones.Count > 0) dialog.MicrophoneBox.SelectedIndex = 0;
                UpdateMicrophoneEditor(dialog, true);
                UpdateRoutingHint(dialog);
            };
            dialog.OutputBox.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { DeviceInfo output = dialog.OutputBox.SelectedItem as DeviceInfo; if (output != null) { settings.OutputName = output.Name; Save(); UpdateRoutingHint(dialog); } };
            dialog.MicrophoneBox.SelectionChanged += delegate { UpdateMicrophoneEditor(dialog, true); };
            dialog.SaveNameButton.Click += async delegate { await RenameMicrophoneAsync(dialog, false, populate); };
            dialog.ResetNameButton.Click += async delegate { await RenameMicrophoneAsync(dialog, true, populate); };
            // The settings refresh updates the shared lists, then populate copies them into the
            // dialog.
            dialog.RefreshButton.Click += async delegate { await RefreshDevicesAsync(); populate(); };
            dialog.CloseButton.Click += delegate { if (!renaming) dialog.Close(); };
            dialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (renaming) e.Cancel = true; };
            populate();
            return dialog;
        }

        /// <summary>
        /// With updateText false, the name box keeps what the user typed; rename uses this while
        /// running. The microphone list is only enabled when there is more than one candidate.
        /// Editing is blocked while the engine runs or prepares, or while a rename is in progress.
        /// </summary>
        void UpdateMicrophoneEditor(SettingsView dialog, bool updateText)
        {
            VirtualMicrophoneInfo selectedMic = dialog.MicrophoneBox.SelectedItem as VirtualMicrophoneInfo;
            if (updateText) dialog.MicrophoneNameBox.Text = selectedMic == null ? "" : selectedMic.SavedName;
            bool available = connected && selectedMic != null && !running && !loading && !renaming && !renamer.Busy;
            dialog.MicrophoneBox.IsEnabled = available && microphones.Count > 1;
            dialog.MicrophoneNameBox.IsEnabled = available;
            dialog.SaveNameButton.IsEnabled = available;
            dialog.ResetNameButton.IsEnabled = available;
            dialog.CloseButton.IsEnabled = !renaming;
            dialog.RefreshButton.IsEnabled = connected && !renaming;
            dialog.OutputBox.IsEnabled = connected && !running && !loading && !renaming;
            string message;
            // Message priority: a rename in progress, then no selection, then the engine is
            // active, then no active name, then a saved name waiting for a restart, then the
            // current name.
            if (renaming || renamer.Busy) message = Localization.T("正在等待系统保存名称，请稍候；完成后可刷新查看。", "Waiting for Windows to save the name. Refresh after it completes.");
            else if (selectedMic == null) message = microphoneNameError;
            else if (running || loading) message = Localization.T("请先停止变声，再修改麦克风名称。", "Stop voice changing before editing the microphone name.");
            else if (selectedMic.ActiveName.Length == 0) message = Localization.T("保存时需管理员确认。重启或重新登录 Windows 后，在聊天软件中重新选择麦克风。", "Saving requires administrator approval. Restart or sign in to Windows again, then reselect the microphone in your chat app.");
            else if (selectedMic.PendingRestart) message = Localization.T("已保存“", "Saved \"") + selectedMic.SavedName + Localization.T("”；系统当前仍显示“", "\"; Windows still shows \"") + selectedMic.ActiveName + Localization.T("”。重启电脑后检查。", "\". Check again after restarting your computer.");
            else message = Localization.T("当前名称：", "Current name: ") + selectedMic.ActiveName + Localization.T("。保存时需管理员确认。", ". Saving requires administrator approval.");
            bool messageIsError = false;
            // A stored rename result for the same endpoint replaces the chosen message. It is
            // shown as an error when its "ok" entry is false.
            Dictionary<string, object> lastResult = MicRenamer.LastWrittenResult;
            if (!renaming && !renamer.Busy && selectedMic != null && lastResult != null && Convert.ToString(lastResult["endpoint_id"]) == selectedMic.EndpointId)
            {
                message = Convert.ToString(lastResult["detail"]);
                messageIsError = !Convert.ToBoolean(lastResult["ok"]);
            }
            ShowRenameStatus(dialog, message, messageIsError);
        }

        static void ShowRenameStatus(SettingsView dialog, string message, bool error)
        {
            dialog.RenameStatus.Text = message;
            dialog.RenameStatus.ToolTip = message;
            dialog.RenameStatus.Foreground = error ? new MediaSolidColorBrush(MediaColor.FromRgb(211, 85, 105)) : NativeTheme.Muted;
        }

        /// <summary>
        /// Reset skips validation and sends an empty name with the reset flag. Validation failures
        /// are shown without starting anything. The rename runs on a pool thread and returns a
        /// dictionary read through its "ok" and "detail" keys. An exception counts as not ok and
        /// reports the result as unconfirmed.
        /// </summary>
        async Task RenameMicrophoneAsync(SettingsView dialog, bool reset, Action populate)
        {
            VirtualMicrophoneInfo selectedMic = dialog.MicrophoneBox.SelectedItem as VirtualMicrophoneInfo;
            if (!connected || renaming || renamer.Busy || selectedMic == null || running || loading) return;
            string requested = dialog.MicrophoneNameBox.Text;
            string normalized = "";
            try { if (!reset) normalized = MicRenamer.ValidateName(requested); }
            catch (ArgumentException error) { ShowRenameStatus(dialog, error.Message, true); return; }
            renaming = true; UpdateMicrophoneEditor(dialog, false);
            bool ok = false;
            string detail = "";
            try
            {
                Dictionary<string, object> result = await Task.Run(() => renamer.Rename(selectedMic.EndpointId, normalized, reset));
                ok = Convert.ToBoolean(result["ok"]);
                detail = Convert.ToString(result["detail"]);
                if (detail.Length == 0) detail = ok ? Localization.T("名称已保存，重新打开聊天软件；未更新时重启电脑。", "Name saved. Reopen your chat app; restart the computer if it does not update.") : Localization.T("没有完成改名，请刷新后再试。", "Rename did not finish. Refresh and try again.");
            }
            catch (Exception) { detail = Localization.T("尚未确认改名结果，请先完成管理员确认，再刷新查看。", "The rename result is not confirmed. Complete administrator approval, then refresh."); }
            try
            {
                await RefreshMicrophoneNamesAsync();
            }
            finally
            {
                // Cleared before populate, so the editor controls are enabled again.
                renaming = false;
                populate();
                // Populate refilled the box with the saved name. After a failure, the user's text
                // is put back so they can retry.
                if (!ok) dialog.MicrophoneNameBox.Text = requested;
                ShowRenameStatus(dialog, detail, !ok);
            }
        }

        /// <summary>
        /// Reads the cable letter from the output name. "CABLE-B Input" gives expected "CABLE-B
        /// Output", and "CABLE Input" gives "CABLE Output". A virtual output whose name does not
        /// match still counts as compatible and falls back to "CABLE Output". If a candidate with
        /// that description has a saved name, the hint shows that name.
        /// </summary>
        void UpdateRoutingHint(SettingsView dialog)
        {
            Match m = Regex.Match(settings.OutputName ?? "", @"CABLE(?:-([A-Z]))?\s*Input", RegexOptions.IgnoreCase);
            DeviceInfo output = outputs.FirstOrDefault(device => device.Name == settings.OutputName);
            bool compatible = m.Success || (output != null && output.IsVirtualOutput);
            string expected = "CABLE" + (m.Success && m.Groups[1].Success ? "-" + m.Groups[1].Value : "") + " Output";
            VirtualMicrophoneInfo micTarget = microphones.FirstOrDefault(item => string.Equals(item.Description, expected, StringComparison.OrdinalIgnoreCase));
            string shown = micTarget != null && micTarget.SavedName.Length > 0 ? micTarget.SavedName : expected;
            dialog.RoutingHint.Text = compatible ? Localization.T("聊天软件的麦克风请选择：\n", "Select this microphone in your chat app:\n") + shown : Localization.T("声音会从这个播放设备响起。\n要用于聊天，请选择虚拟音频线作为输出。", "Sound plays through this device. To use it in chat, select a virtual audio cable as the output device.");
        }

        /// <summary>
        /// Blocked while suspended. The dialog is modal, and any preview is stopped before it
        /// opens.
        /// </summary>
        void OpenAddVoice()
        {
            if (authorizationSuspended) return;
            StopPreview();
            AddVoiceView dialog = CreateAddVoiceDialog();
            dialog.Owner = view;
            dialog.ShowDialog();
        }

        // Cloning dialog + pipeline.
        // The guided flow in AddVoiceView collects a voice (record or choose a
        // file or folder) plus a name, then hands off to the clone pipeline.
        AddVoiceView cloneDialog; // the currently open clone dialog, else null
        Process cloneProcess; // the running converter host, else null
        bool cloneCancelled; // the user cancelled the running clone
        string cloneSourcePath; // chosen WAV file or source folder

        /// <summary>
        /// The dialog is stored in cloneDialog so converter output and suspension can reach it.
        /// Closing it stops any recording, writing to the fixed clone-input.wav path.
        /// </summary>
        internal AddVoiceView CreateAddVoiceDialog()
        {
            var dialog = new AddVoiceView();
            dialog.CloseButton.Click += delegate
            {
                if (VoiceRecorder.IsRecording) VoiceRecorder.Stop(Path.Combine(dataDirectory, "clone-input.wav"));
                dialog.Close();
            };
            dialog.RecordRequested += delegate { ToggleRecord(dialog); };
            dialog.PickFileRequested += delegate { PickCloneSource(dialog, false); };
            dialog.PickFolderRequested += delegate { PickCloneSource(dialog, true); };
            dialog.CloneStartRequested += async delegate { await StartCloneAsync(dialog); };
            dialog.CloneCancelRequested += delegate { CancelClone(); };
            dialog.ImportRequested += async delegate { await ImportLocalModelAsync(dialog); };
            dialog.NameBox.TextChanged += delegate { UpdateCloneReadiness(dialog); };
            cloneDialog = dialog;
            UpdateCloneReadiness(dialog);
            return dialog;
        }

        /// <summary>
        /// Start is enabled only when the chosen file or folder still exists and the trimmed name
        /// is non-empty.
        /// </summary>
        void UpdateCloneReadiness(AddVoiceView dialog)
        {
            dialog.StartCloneButton.IsEnabled = SourceUsable() && !string.IsNullOrEmpty(dialog.NameBox.Text.Trim());
        }

        bool SourceUsable() // file or folder chosen and existing
        {
            return cloneSourcePath != null && (File.Exists(cloneSourcePath) || Directory.Exists(cloneSourcePath));
        }

        /// <summary>
        /// The current tick handler is kept so the next recording can remove it first. Without
        /// that, each recording would add another handler and the counter would advance several
        /// times per second.
        /// </summary>
        int recordSeconds;
        readonly System.Windows.Threading.DispatcherTimer recordTimer = new System.Windows.Threading.DispatcherTimer();
        EventHandler recordTick;

        /// <summary>
        /// Stopping writes clone-input.wav in the data directory. Under one second, the recording
        /// is rejected and the source is cleared. Starting resets the counter and begins one-second
        /// ticks. The handler stops the timer if recording ended elsewhere, and on the 90th tick it
        /// calls this method again to stop automatically.
        /// </summary>
        void ToggleRecord(AddVoiceView dialog)
        {
            if (VoiceRecorder.IsRecording)
            {
                recordTimer.Stop();
                string path = Path.Combine(dataDirectory, "clone-input.wav");
                double seconds = VoiceRecorder.Stop(path);
                if (seconds < 1.0)
                {
                    dialog.SourceText.Text = Localization.T("录音太短，请再录一次（建议 20 秒以上）。", "Recording is too short. Try again with at least 20 seconds.");
                    cloneSourcePath = null;
                }
                else
                {
                    cloneSourcePath = path;
                    dialog.SourceText.Text = string.Format(Localization.T("已录制 {0:0} 秒语音，可以开始克隆。", "Recorded {0:0} seconds. You can start cloning."), seconds);
                }
                dialog.SetRecordLabel(Localization.T("录制语音", "Record voice"), false);
                UpdateCloneReadiness(dialog);
            }
            else if (VoiceRecorder.Start())
            {
                recordSeconds = 0;
                dialog.SetRecordLabel(Localization.T("结束录音", "Stop recording"), true);
                recordTimer.Interval = TimeSpan.FromSeconds(1);
                if (recordTick != null) recordTimer.Tick -= recordTick;
                recordTick = (s, e) =>
                {
                    if (!VoiceRecorder.IsRecording) { recordTimer.Stop(); return; }
                    recordSeconds++;
                    dialog.SourceText.Text = string.Format(Localization.T("正在录制 {0} 秒…（建议 20 秒以上，再点一次结束）", "Recording {0} seconds… (Record at least 20 seconds, then click again to stop.)"), recordSeconds);
                    if (recordSeconds >= 90) ToggleRecord(dialog);
                };
                recordTimer.Tick += recordTick;
                recordTimer.Start();
            }
            else
            {
                dialog.SourceText.Text = Localization.T("无法开始录音：请检查麦克风连接，或改用「选音频文件」。", "Cannot start recording. Check the microphone or choose an audio file instead.");
            }
        }

        /// <summary>
        /// For a folder, only .wav files directly inside it are counted, since GetFiles does not
        /// search subfolders. An empty folder clears the source. Cancelling either picker leaves
        /// the previous source unchanged.
        /// </summary>
        void PickCloneSource(AddVoiceView dialog, bool folder)
        {
            if (folder)
            {
                using (var f = new WinForms.FolderBrowserDialog { Description = Localization.T("选择装有语音文件的文件夹（wav）", "Choose a folder containing voice files (WAV)"), ShowNewFolderButton = false })
                {
                    if (f.ShowDialog() != WinForms.DialogResult.OK) return;
                    int wavs = Directory.GetFiles(f.SelectedPath, "*.wav").Length;
                    if (wavs == 0)
                    {
                        dialog.SourceText.Text = Localization.T("这个文件夹里没有 wav 语音文件。", "This folder has no WAV voice files.");
                        cloneSourcePath = null;
                    }
                    else
                    {
                        cloneSourcePath = f.SelectedPath;
                        dialog.SourceText.Text = string.Format(Localization.T("已选择文件夹：{0} 个语音文件，将一起参与克隆。", "Selected folder: {0} voice files will be used for cloning."), wavs);
                    }
                }
            }
            else
            {
                var dlg = new OpenFileDialog
                {
                    Title = Localization.T("选择要克隆的语音（WAV）", "Choose a voice to clone (WAV)"),
                    Filter = Localization.T("语音文件 (*.wav)|*.wav", "Voice files (*.wav)|*.wav"),
                };
                if (dlg.ShowDialog(dialog) != true) return;
                cloneSourcePath = dlg.FileName;
                dialog.SourceText.Text = Localization.T("已选择：", "Selected: ") + Path.GetFileName(dlg.FileName);
            }
            UpdateCloneReadiness(dialog);
        }

        /// <summary>
        /// Only one clone runs at a time, tracked by cloneProcess. The name is stripped of
        /// everything except word characters, hyphen, dot and space, so "My Voice!/1" becomes "My
        /// Voice1". A models folder with that name that already has entries is refused. The
        /// converter runs with 300 steps at below-normal priority. Both output streams feed
        /// HandleCloneLine.
        /// </summary>
        async Task StartCloneAsync(AddVoiceView dialog)
        {
            if (cloneProcess != null || closing || authorizationSuspended) return;
            string source = cloneSourcePath;
            string name = dialog.NameBox.Text ?? "";
            string cleanName = Regex.Replace(name, @"[^\w\-. ]+", "").Trim();
            if (string.IsNullOrEmpty(cleanName))
            {
                dialog.CloneStageText.Text = Localization.T("请先给声音起个名字。", "Name the voice first.");
                return;
            }
            if (!SourceUsable())
            {
                dialog.CloneStageText.Text = Localization.T("语音不可用，请重新录制或选择。", "The voice source is unavailable. Record or choose it again.");
                return;
            }
            string outDir = Path.Combine(appRoot, "models", cleanName);
            if (Directory.Exists(outDir) && Directory.GetFileSystemEntries(outDir).Length > 0)
            {
                dialog.CloneStageText.Text = Localization.T("已存在同名声音：", "A voice with this name already exists: ") + cleanName + Localization.T("，请换个名字。", ". Choose a different name.");
                return;
            }
            dialog.SetCloning(true);
            dialog.CloneStageText.Text = Localization.T("正在启动克隆…", "Starting clone…");
            dialog.CloneDetailText.Text = "";
            dialog.CloneProgressBar.Value = 0;

            string argsLine = "--clone " + QuoteArgument(source) + " --name " + QuoteArgument(cleanName.Replace("\"", "")) + " --steps 300 --out-dir " + QuoteArgument(outDir);
            var psi = new ProcessStartInfo
            {
                FileName = converter.ExecutablePath,
                Arguments = argsLine,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            cloneProcess = proc; cloneCancelled = false;
            proc.OutputDataReceived += (s, e) => HandleCloneLine(e.Data);
            proc.ErrorDataReceived += (s, e) => HandleCloneLine(e.Data);
            try
            {
                proc.Start();
                try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // WaitForExit blocks, so it runs on a pool thread. The continuation then resumes
                // on the dispatcher.
                int code = await Task.Run(() => { proc.WaitForExit(); return proc.ExitCode; });
                cloneProcess = null;
                bool success = code == 0;
                if (success)
                {
                    // The label file is written only after a successful exit and stores the
                    // cleaned name. A failure to write it is ignored.
                    try { File.WriteAllText(Path.Combine(outDir, "标签.json"), "{\"label\": " + Json.Quote(cleanName) + "}", Encoding.UTF8); } catch (Exception) { }
                    dialog.CloneStageText.Text = Localization.T("克隆完成！「", "Cloning complete. ") + cleanName + Localization.T("」已加入声音列表。", " was added to the voice list.");
                    dialog.CloneProgressBar.Value = 100;
                    await RefreshAsync();
                }
                else if (!cloneCancelled)
                {
                    // Exit code 2 gets the invalid-voice message, and any other non-zero code the
                    // general failure. After a cancel, the cancelled text set by CancelClone stays
                    // in place.
                    dialog.CloneStageText.Text = code == 2
                        ? Localization.T("克隆失败：语音无效（请录 20 秒以上清晰语音）。", "Cloning failed: the voice is invalid. Record at least 20 seconds of clear speech.")
                        : Localization.T("克隆失败，请重试；问题持续请重新录制一段更长的语音。", "Cloning failed. Try again; if it persists, record a longer sample.");
                }
            }
            catch (Exception exc)
            {
                cloneProcess = null;
                dialog.CloneStageText.Text = Localization.T("克隆没能开始：", "Unable to start cloning: ") + Friendly(exc);
            }
            finally
            {
                // Kills the process if cloneProcess still refers to one. The process object is
                // disposed either way, and the dialog leaves its cloning state.
                if (cloneProcess != null) { try { cloneProcess.Kill(); } catch (Exception) { } cloneProcess = null; }
                proc.Dispose();
                dialog.SetCloning(false);
            }
        }

        /// <summary>
        /// Quotes one argument under the standard Windows command-line parsing rules. Backslashes
        /// are counted and written doubled before a quote or the closing quote, and literally
        /// otherwise. For example, a"b becomes "a\"b", x\"y becomes "x\\\"y", and C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append('"'); slashes = 0; continue; }
                builder.Append('\\', slashes); slashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', slashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Runs on process event threads. Lines are filtered and parsed there, then applied on the
        /// dispatcher. The flags are checked again inside because suspension or shutdown can happen
        /// between queueing and running. Progress is clamped to 0–100, and unparsable text becomes
        /// 0. An unknown stage keeps the current text. An error entry is applied last, so it
        /// overrides the stage text.
        /// </summary>
        void HandleCloneLine(string line)
        {
            if (authorizationSuspended || closing || string.IsNullOrEmpty(line) || cloneDialog == null) return;
            line = line.Trim();
            if (!line.StartsWith("{")) return;
            Dictionary<string, object> payload = Json.ParseObject(line);
            if (payload == null) return;
            view.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (authorizationSuspended || closing || cloneDialog == null) return;
                object prog;
                if (payload.TryGetValue("progress", out prog)) { double v; double.TryParse(Convert.ToString(prog), out v); cloneDialog.CloneProgressBar.Value = Math.Max(0, Math.Min(100, v)); }
                object det;
                if (payload.TryGetValue("detail", out det) && !string.IsNullOrEmpty(Convert.ToString(det))) cloneDialog.CloneDetailText.Text = Convert.ToString(det);
                object st;
                if (payload.TryGetValue("stage", out st))
                {
                    string s = Convert.ToString(st);
                    cloneDialog.CloneStageText.Text = s == "prepare" ? Localization.T("正在分析语音…", "Analyzing voice…") : s == "train" ? Localization.T("正在学习音色（约 20–30 分钟）…", "Training voice characteristics (about 20–30 minutes)…") : s == "export" ? Localization.T("正在生成音色文件…", "Generating voice files…") : cloneDialog.CloneStageText.Text;
                }
                object err;
                if (payload.TryGetValue("error", out err) && !string.IsNullOrEmpty(Convert.ToString(err))) cloneDialog.CloneStageText.Text = Localization.T("克隆失败：", "Cloning failed: ") + Convert.ToString(err);
            }));
        }

        /// <summary>
        /// Kills the process, then sets the flag. This runs on the dispatcher, so StartCloneAsync's
        /// continuation after the exit cannot run until the flag is already set.
        /// </summary>
        void CancelClone()
        {
            Process p = cloneProcess;
            if (p == null) return;
            try { p.Kill(); } catch (Exception) { }
            cloneCancelled = true;
            if (cloneDialog != null) cloneDialog.CloneStageText.Text = Localization.T("已取消克隆。", "Cloning cancelled.");
        }

        // Local model import: a .pth plus an optional matching index, converted
        // to ONNX and then shown in the voice list.
        async Task ImportLocalModelAsync(AddVoiceView dialog)
        {
            // The .pth label comes from its file name. Cancelling the index picker leaves
            // indexPath empty, and the import goes on without it. ImportModel runs on a pool
            // thread and returns the stored name plus the copied .pth path through the out
            // parameter. The .onnx is written next to that path.
            if (!connected || closing || authorizationSuspended) return;
            var pthDialog = new OpenFileDialog
            {
                Title = Localization.T("选择 RVC 模型（.pth，仅支持 v2）", "Choose an RVC model (.pth, v2 only)"),
                Filter = Localization.T("RVC 模型 (*.pth)|*.pth", "RVC model (*.pth)|*.pth"),
            };
            if (pthDialog.ShowDialog(dialog) != true) return;
            string label = Path.GetFileNameWithoutExtension(pthDialog.FileName);
            if (string.IsNullOrEmpty(label)) return;

            var indexDialog = new OpenFileDialog
            {
                Title = Localization.T("选择配套索引（可点取消跳过）", "Choose an optional matching index"),
                Filter = Localization.T("特征索引 (*.index)|*.index", "Feature index (*.index)|*.index"),
            };
            string indexPath = "";
            if (indexDialog.ShowDialog(dialog) == true) indexPath = indexDialog.FileName;

            dialog.CloneStageText.Text = Localization.T("正在导入并转换模型，可能需要几十秒…", "Importing and converting the model. This may take a few seconds…");
            string pthTarget = "";
            string name = "";
            try
            {
                name = await Task.Run(() => voicesStore.ImportModel(pthDialog.FileName, label, indexPath, out pthTarget));
                if (closing) return;
            }
            catch (Exception exc)
            {
                dialog.CloneStageText.Text = Localization.T("导入失败：", "Import failed: ") + exc.Message;
                return;
            }

            dialog.CloneStageText.Text = Localization.T("正在转换为可用格式…", "Converting to a usable format…");
            bool converted = await Task.Run(delegate
            {
                string status;
                return converter.Convert(pthTarget, Path.ChangeExtension(pthTarget, ".onnx"), out status);
            });
            if (!converted)
            {
                // Remove the failed import completely so the voice list and
                // runtime checker never see a half-registered model.
                try { Directory.Delete(Path.Combine(appRoot, "models", name), true); } catch (Exception) { }
                dialog.CloneStageText.Text = Localization.T("导入失败：该模型无法转换（仅支持 RVC v2+F0 模型）。", "Import failed: this model cannot be converted (RVC v2+F0 models only).");
                return;
            }
            dialog.CloneStageText.Text = Localization.T("已导入并转换：", "Imported and converted: ") + name;
            await RefreshAsync();
        }

        /// <summary>
        /// Closing is set first so every handler and async continuation returns early. Timers,
        /// preview, recorder, clone process and engine are then stopped in turn. Last, it waits for
        /// the queued preview deletions to finish.
        /// </summary>
        public async Task ShutdownAsync()
        {
            closing = true;
            connected = false;
            poll.Stop(); volumeDelay.Stop(); recordTimer.Stop();
            StopPreview();
            if (VoiceRecorder.IsRecording) VoiceRecorder.Stop(Path.Combine(dataDirectory, "clone-input.wav"));
            Process proc = cloneProcess;
            if (proc != null) { try { proc.Kill(); } catch (Exception) { } cloneProcess = null; }
            engine.Stop();
            await Task.WhenAll(previewCleanupTasks.ToArray());
        }

        /// <summary>
        /// The first Closing is cancelled and the window disabled while ShutdownAsync runs.
        /// canClose is then set in finally and Close is called again, and this time the close goes
        /// through. A running rename blocks closing, and further close attempts during shutdown are
        /// ignored.
        /// </summary>
        async void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        { if (renaming) { e.Cancel = true; return; } if (canClose) return; e.Cancel = true; if (closing) return; view.IsEnabled = false; try { await ShutdownAsync(); } finally { canClose = true; view.Close(); } }
        public bool IsReady { get { return connected; } }
        public string LastError { get; private set; }
        public int AvailableInputCount { get { return inputs.Count; } }

        /// <summary>
        /// A failed save is only reported. The in-memory settings stay in use for this session.
        /// </summary>
        void Save() { if (!store.Save(settings)) SetStatus(Localization.T("设置暂时无法保存，本次仍可继续使用。", "Settings could not be saved, but you can keep using the app this session."), true); }
        /// <summary>
        /// Known messages from this class pass through: missing engine files, choose-first messages
        /// and playback-device messages. An engine launch failure maps to a fixed message. After
        /// that come device or input keywords, then model or onnx keywords. Order decides the
        /// result, so "model input missing" gets the microphone text. An empty message gets a
        /// generic retry text, and anything else is returned unchanged.
        /// </summary>
        static string Friendly(Exception error)
        {
            string text = error.Message ?? "";
            if (text.Contains("引擎文件缺失") || text.Contains("请先选择") || text.Contains("播放设备") || text.StartsWith("Choose a", StringComparison.Ordinal)) return text;
            if (text.Contains("Rust 引擎启动失败")) return Localization.T("声音引擎启动失败，请检查麦克风连接后重试。", "The voice engine could not start. Check the microphone connection and try again.");
            if (Regex.IsMatch(text, "设备|device|麦克风|input", RegexOptions.IgnoreCase)) return Localization.T("麦克风暂时不可用，请重新连接后打开变声器。", "The microphone is unavailable. Reconnect it, then reopen Evtaria.");
            if (Regex.IsMatch(text, "模型|model|onnx", RegexOptions.IgnoreCase)) return Localization.T("这个声音的文件不完整，请检查安装或换一个声音。", "This voice has incomplete files. Check the installation or choose another voice.");
            if (text.Length == 0) return Localization.T("暂时没法完成，请重开程序后再试。", "Unable to complete this right now. Reopen the app and try again.");
            return text;
        }
    }
}
