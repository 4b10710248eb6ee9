/*
 * Builds two fixed-size, borderless WPF dialog windows entirely in code: a settings window for
 * picking an output device and renaming a virtual microphone, and a voice-cloning window. A shared
 * helper configures each window and builds its draggable header. Each constructor calls
 * DialogChrome.ConfigureWindow first, then DialogChrome.Header, and assigns the finished surface
 * to Content last. SettingsView only exposes its controls as public fields for the owner to fill
 * and wire. AddVoiceView turns each button click into a parameterless event, and the owner drives
 * its state through SetCloning and SetRecordLabel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;

namespace VoiceChangerNative {
    /// <summary>
    /// Every field is assigned in the constructor, so none is null once it returns. The combo box
    /// items, the RoutingHint text and all click handlers are left to the owning code.
    /// </summary>
    public sealed class SettingsView: Window {
        public ComboBox OutputBox;
        public TextBlock RoutingHint;
        public Button CloseButton;
        public Button RefreshButton;
        public ComboBox MicrophoneBox;
        public TextBox MicrophoneNameBox;
        public Button SaveNameButton;
        public Button ResetNameButton;
        public TextBlock RenameStatus;

        public SettingsView() {
            // Width and height are pinned at 520 by 640, so the layout below has a fixed budget.
            // 640 minus the shell margins of 23 and 26 leaves 591. Taking the 54 header row and
            // the 40 footer row leaves 497 for the content row.
            DialogChrome.ConfigureWindow(this, 520, 640, Localization.T("设置", "Settings"));

            Grid surface = NativeTheme.DialogSurface();
            Grid shell = new Grid { Margin = new Thickness(28, 23, 28, 26) };
            // The rows are header, content that takes the remaining space, and footer, in that
            // order. Grid.SetRow on content and footer relies on these indexes.
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            surface.Children.Add(shell);

            Grid header = DialogChrome.Header(this, "settings", Localization.T("设置", "Settings"), Localization.T("选择输出设备，给麦克风起个名字", "Choose an output device and name your microphone"));
            CloseButton = NativeTheme.IconButton("close", Localization.T("关闭", "Close"));
            // Column 2 is the auto-width column that Header reserves for a caller's button, so the
            // close button sits at the far right.
            Grid.SetColumn(CloseButton, 2);
            header.Children.Add(CloseButton);
            shell.Children.Add(header);

            StackPanel content = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            content.Children.Add(NativeTheme.SectionTitle(Localization.T("输出设备", "Output device")));
            content.Children.Add(NativeTheme.Hint(Localization.T("在聊天软件中选择下方提示的麦克风名称。", "Select the microphone named below in your chat app."), new Thickness(0, 6, 0, 12)));
            OutputBox = new ComboBox {
                Height = 46,
                FontSize = 15,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            NativeTheme.ApplyCombo(OutputBox, Localization.T("选择输出设备", "Choose an output device"));
            content.Children.Add(OutputBox);

            Border hintFrame = NativeTheme.InfoFrame();
            hintFrame.Margin = new Thickness(0, 15, 0, 0);
            Grid hintGrid = new Grid { Margin = new Thickness(13, 11, 13, 11) };
            // A fixed 22-pixel icon column sits beside a text column that takes the rest. With the
            // icon aligned to the top, it stays level with the first line when the hint wraps.
            hintGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            hintGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement hintIcon = SvgIcons.Create("info", 16, NativeTheme.Blue);
            hintIcon.VerticalAlignment = VerticalAlignment.Top;
            hintGrid.Children.Add(hintIcon);
            // RoutingHint starts empty. It wraps across as many lines as the owner's text needs,
            // which grows the info frame and pushes later content down.
            RoutingHint = new TextBlock { Foreground = NativeTheme.Ink, FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(RoutingHint, 1);
            hintGrid.Children.Add(RoutingHint);
            hintFrame.Child = hintGrid;
            content.Children.Add(hintFrame);

            Border divider = new Border { Height = 1, Background = NativeTheme.Line, Margin = new Thickness(0, 22, 0, 18) };
            content.Children.Add(divider);
            content.Children.Add(NativeTheme.SectionTitle(Localization.T("变声麦克风名称", "Voice changer microphone name")));
            content.Children.Add(NativeTheme.Hint(Localization.T("这个名称会显示在聊天软件的麦克风列表中。", "This name appears in your chat app's microphone list."), new Thickness(0, 6, 0, 10)));
            MicrophoneBox = new ComboBox { Height = 40, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
            NativeTheme.ApplyCombo(MicrophoneBox, Localization.T("选择要改名的虚拟麦克风", "Choose a virtual microphone to rename"));
            // The automation name gives assistive tools a label for the combo box, because no
            // label element is tied to it.
            System.Windows.Automation.AutomationProperties.SetName(MicrophoneBox, Localization.T("要改名的虚拟麦克风", "Virtual microphone to rename"));
            content.Children.Add(MicrophoneBox);
            Grid nameEditor = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            nameEditor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameEditor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
            // MaxLength caps only what the user types, at 40 characters. Text assigned from code
            // is not truncated by it.
            MicrophoneNameBox = new TextBox { Height = 44, FontSize = 15, MaxLength = 40 };
            NativeTheme.ApplyTextBox(MicrophoneNameBox);
            System.Windows.Automation.AutomationProperties.SetName(MicrophoneNameBox, Localization.T("麦克风自定义名称", "Custom microphone name"));
            nameEditor.Children.Add(MicrophoneNameBox);
            SaveNameButton = NativeTheme.PrimaryButton("check", Localization.T("保存名称", "Save"), 112, 44);
            SaveNameButton.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(SaveNameButton, 1);
            nameEditor.Children.Add(SaveNameButton);
            content.Children.Add(nameEditor);
            // The fixed 57-pixel height keeps the rows below from moving when the owner swaps in a
            // longer or shorter status. Text that does not fit is cut with an ellipsis.
            RenameStatus = NativeTheme.Hint(Localization.T("保存时需管理员确认，名称可能在重启后生效。", "Administrator approval is required; the name may take effect after restart."), new Thickness(0, 9, 0, 0));
            RenameStatus.Height = 57;
            RenameStatus.TextTrimming = TextTrimming.CharacterEllipsis;
            content.Children.Add(RenameStatus);
            // The button is built here but added to the footer, not to content. Its alignment is
            // set again below to the right side, and that later value is the one that applies.
            ResetNameButton = NativeTheme.SecondaryButton("refresh", Localization.T("恢复默认", "Reset"), 112, 34);
            ResetNameButton.HorizontalAlignment = HorizontalAlignment.Left;
            ResetNameButton.Margin = new Thickness(0);
            // Content goes into the star-sized middle row, between the 54 header and the 40
            // footer.
            Grid.SetRow(content, 1);
            shell.Children.Add(content);

            RefreshButton = NativeTheme.SecondaryButton("refresh", Localization.T("刷新设备", "Refresh"), 112, 40);
            RefreshButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The footer has no columns, so both buttons share one cell and only their opposite
            // alignments keep them apart.
            Grid footer = new Grid();
            footer.Children.Add(RefreshButton);
            ResetNameButton.HorizontalAlignment = HorizontalAlignment.Right;
            ResetNameButton.VerticalAlignment = VerticalAlignment.Center;
            // Refresh is on the left and Reset on the right of the same 40-pixel row.
            footer.Children.Add(ResetNameButton);
            Grid.SetRow(footer, 2);
            shell.Children.Add(footer);

            // Assigning Content last hands the whole finished tree to the window at once.
            Content = surface;
        }
    }

    /// <summary>
    /// Each button click is re-raised as an Action event with no arguments, so subscribers learn
    /// only which action was asked for. The public button fields remain available for enabling,
    /// disabling and relabelling.
    /// </summary>
    public sealed class AddVoiceView: Window {
        public Button CloseButton;
        public Button RecordButton;
        public Button PickFileButton;
        public Button PickFolderButton;
        public Button StartCloneButton;
        public Button CancelCloneButton;
        public Button ImportButton;
        public TextBox NameBox;
        public TextBlock SourceText;
        public TextBlock CloneStageText;
        public TextBlock CloneDetailText;
        public ProgressBar CloneProgressBar;
        public event Action RecordRequested;
        public event Action PickFileRequested;
        public event Action PickFolderRequested;
        public event Action CloneStartRequested;
        public event Action CloneCancelRequested;
        public event Action ImportRequested;

        public AddVoiceView() {
            // At 560 by 616 with shell margins of 23 and 26, the two rows get 567 pixels. After
            // the 54 header, 513 remain for content, since this dialog has no footer row.
            DialogChrome.ConfigureWindow(this, 560, 616, Localization.T("克隆声音", "Clone voice"));
            Grid surface = NativeTheme.DialogSurface();
            Grid shell = new Grid { Margin = new Thickness(30, 23, 30, 26) };
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            surface.Children.Add(shell);

            Grid header = DialogChrome.Header(this, "record", Localization.T("克隆声音", "Clone voice"), Localization.T("录一段语音，自动克隆出这个音色", "Record a sample to clone this voice"));
            CloseButton = NativeTheme.IconButton("close", Localization.T("关闭", "Close"));
            Grid.SetColumn(CloseButton, 2);
            header.Children.Add(CloseButton);
            shell.Children.Add(header);

            StackPanel content = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            content.Children.Add(NativeTheme.SectionTitle(Localization.T("第一步 · 提供语音", "Step 1 · Provide a voice sample")));
            content.Children.Add(NativeTheme.Hint(Localization.T("对麦克风读 20 秒以上（语速自然、环境安静），克隆会更像；也可以选音频文件或整个文件夹。", "Record 20 seconds or more in a quiet place for a closer clone, or choose audio files or a folder."), new Thickness(0, 6, 0, 14)));
            StackPanel modes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            RecordButton = NativeTheme.PrimaryButton("record", Localization.T("录制语音", "Record voice"), 152, 46);
            // The event fires only when a handler is attached. With no subscriber, a click does
            // nothing.
            RecordButton.Click += (sender, args) => { if (RecordRequested != null) RecordRequested(); };
            modes.Children.Add(RecordButton);
            PickFileButton = NativeTheme.SecondaryButton("audio", Localization.T("选音频文件", "Audio file"), 140, 46);
            PickFileButton.Margin = new Thickness(10, 0, 0, 0);
            PickFileButton.Click += (sender, args) => { if (PickFileRequested != null) PickFileRequested(); };
            modes.Children.Add(PickFileButton);
            PickFolderButton = NativeTheme.SecondaryButton("upload", Localization.T("选语音文件夹", "Audio folder"), 158, 46);
            PickFolderButton.Margin = new Thickness(10, 0, 0, 0);
            PickFolderButton.Click += (sender, args) => { if (PickFolderRequested != null) PickFolderRequested(); };
            modes.Children.Add(PickFolderButton);
            content.Children.Add(modes);
            Border sourceFrame = NativeTheme.InfoFrame();
            sourceFrame.Margin = new Thickness(0, 14, 0, 0);
            SourceText = NativeTheme.Hint(Localization.T("还没选择语音：点「录制语音」读一段，或选音频文件 / 文件夹。", "No voice selected. Record a sample or choose an audio file or folder."), new Thickness(14, 10, 14, 10));
            SourceText.TextAlignment = TextAlignment.Center;
            sourceFrame.Child = SourceText;
            content.Children.Add(sourceFrame);

            content.Children.Add(new Border { Height = 1, Background = NativeTheme.Line, Margin = new Thickness(0, 24, 0, 18) });
            content.Children.Add(NativeTheme.SectionTitle(Localization.T("第二步 · 给声音起名", "Step 2 · Name the voice")));
            NameBox = new TextBox { Height = 44, FontSize = 15, MaxLength = 20 };
            NativeTheme.ApplyTextBox(NameBox);
            System.Windows.Automation.AutomationProperties.SetName(NameBox, Localization.T("声音名字", "Voice name"));
            NameBox.Margin = new Thickness(0, 8, 0, 0);
            content.Children.Add(NameBox);

            StartCloneButton = NativeTheme.PrimaryButton("check", Localization.T("开始克隆", "Start cloning"), 200, 48);
            StartCloneButton.Margin = new Thickness(0, 22, 0, 0);
            StartCloneButton.HorizontalAlignment = HorizontalAlignment.Center;
            // The button starts disabled. Nothing in this class enables it except
            // SetCloning(false), which sets it enabled without checking whether a source or a name
            // is present.
            StartCloneButton.IsEnabled = false;
            StartCloneButton.Click += (sender, args) => { if (CloneStartRequested != null) CloneStartRequested(); };
            content.Children.Add(StartCloneButton);
            CancelCloneButton = NativeTheme.SecondaryButton("close", Localization.T("取消克隆", "Cancel cloning"), 120, 36);
            CancelCloneButton.Margin = new Thickness(0, 12, 0, 0);
            CancelCloneButton.HorizontalAlignment = HorizontalAlignment.Center;
            // Cancel stays collapsed, taking no layout space, until SetCloning(true) makes it
            // visible.
            CancelCloneButton.Visibility = Visibility.Collapsed;
            CancelCloneButton.Click += (sender, args) => { if (CloneCancelRequested != null) CloneCancelRequested(); };
            content.Children.Add(CancelCloneButton);
            Border progressHost = NativeTheme.GroupFrame();
            progressHost.Margin = new Thickness(0, 20, 0, 0);
            StackPanel progressStack = new StackPanel { Margin = new Thickness(14, 11, 14, 11) };
            CloneStageText = NativeTheme.Hint(Localization.T("克隆在后台进行，约 20–30 分钟；期间可以最小化窗口。", "Cloning runs in the background for about 20–30 minutes; you may minimize this window."), new Thickness(0));
            // The detail line starts empty and is trimmed with an ellipsis, so long messages from
            // the owner never wrap it to extra lines.
            CloneDetailText = NativeTheme.Hint("", new Thickness(0, 4, 0, 0));
            CloneDetailText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The bar's range is 0 to 100, so the owner sets Value as a percentage. For example,
            // 45 fills a little under half.
            CloneProgressBar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
            progressStack.Children.Add(CloneStageText);
            progressStack.Children.Add(CloneDetailText);
            progressStack.Children.Add(CloneProgressBar);
            progressHost.Child = progressStack;
            content.Children.Add(progressHost);

            ImportButton = NativeTheme.SecondaryButton("upload", Localization.T("导入已有模型", "Import existing model"), 150, 36);
            ImportButton.Margin = new Thickness(0, 16, 0, 0);
            ImportButton.HorizontalAlignment = HorizontalAlignment.Center;
            ImportButton.Click += (sender, args) => { if (ImportRequested != null) ImportRequested(); };
            content.Children.Add(ImportButton);
            Grid.SetRow(content, 1);
            shell.Children.Add(content);
            Content = surface;
        }

        /// <summary>
        /// SetCloning(true) disables six inputs (record, file, folder, name, start and import) and
        /// shows Cancel. SetCloning(false) reverses all seven. CloseButton is never touched here,
        /// so the window can still be closed during cloning.
        /// </summary>
        public void SetCloning(bool cloning) {
            RecordButton.IsEnabled = !cloning;
            PickFileButton.IsEnabled = !cloning;
            PickFolderButton.IsEnabled = !cloning;
            NameBox.IsEnabled = !cloning;
            StartCloneButton.IsEnabled = !cloning;
            CancelCloneButton.Visibility = cloning ? Visibility.Visible : Visibility.Collapsed;
            ImportButton.IsEnabled = !cloning;
        }

        /// <summary>
        /// Each call builds a new icon-and-text panel and replaces the button's whole Content,
        /// discarding what PrimaryButton or an earlier call put there. Only the icon colour depends
        /// on recording: a fixed RGB colour while recording and white otherwise. The label text is
        /// always white.
        /// </summary>
        public void SetRecordLabel(string label, bool recording) {
            Brush icon = recording ? new SolidColorBrush(WpfColor.FromRgb(0xD3, 0x55, 0x69)) : Brushes.White;
            StackPanel buttonContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement recordIcon = SvgIcons.Create("record", 16, icon);
            recordIcon.Margin = new Thickness(0, 0, 7, 0);
            buttonContent.Children.Add(recordIcon);
            buttonContent.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            RecordButton.Content = buttonContent;
        }
    }

    /// <summary>
    /// The frame shared by the settings and clone dialogs: the same borderless, rounded look as
    /// LoginView and SetupView.
    /// </summary>
    public static class DialogChrome {
        /// <summary>
        /// Fixed size, no resizing, no system frame and a transparent background so the dialog
        /// surface's rounded corners and shadow show; centred on its owner.
        /// </summary>
        public static void ConfigureWindow(Window window, double width, double height, string title) {
            window.Title = title;
            // Setting Min and Max to the same values as Width and Height locks the size even if
            // layout or code later asks for another one.
            window.Width = width; window.Height = height; window.MinWidth = width; window.MaxWidth = width; window.MinHeight = height; window.MaxHeight = height;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, and it must be
            // set before the window is shown. The transparent background lets the dialog surface
            // draw its own edges.
            window.ResizeMode = ResizeMode.NoResize; window.WindowStyle = WindowStyle.None; window.AllowsTransparency = true; window.Background = Brushes.Transparent;
            window.FontFamily = new FontFamily("Microsoft YaHei UI");
            // CenterOwner places the window over the Owner that the caller sets before showing it.
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Three columns: the icon badge, the title over the subtitle, and column 2 for the
        /// caller's close button. Dragging the header moves the window.
        /// </summary>
        public static Grid Header(Window window, string icon, string title, string subtitle) {
            // A transparent background, unlike no background, makes the whole header hit-testable,
            // so empty areas also start a drag.
            Grid header = new Grid { Background = Brushes.Transparent };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The auto-sized third column stays empty until a caller adds a child with
            // Grid.SetColumn(child, 2). Its width then follows that child.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(12), Background = NativeTheme.Pale, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Child = SvgIcons.Create(icon, 21, NativeTheme.Blue) });
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = NativeTheme.Ink });
            // The subtitle is trimmed to one line with an ellipsis, so a long subtitle cannot push
            // the header beyond its 54-pixel row.
            text.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = NativeTheme.Muted, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 1);
            header.Children.Add(text);
            // DragMove works only while the left button is down, which this handler guarantees. A
            // button inside the header marks its own mouse-down as handled, so clicking the close
            // button does not start a drag.
            header.MouseLeftButtonDown += (sender, args) => window.DragMove();
            return header;
        }
    }
}
