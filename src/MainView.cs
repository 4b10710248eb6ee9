/*
 * Builds a fixed-size, borderless voice-changer window entirely in code: a title bar, a sidebar, a
 * scrolling grid of voice cards, a current-voice panel with a pulsing waveform, microphone, volume
 * and pitch controls, and a start button. The constructor runs each builder once and stores the
 * controls the host needs in public fields, so they can be wired up as soon as the window exists.
 * After that the host drives the view through the Set methods and RenderVoices, and hears card
 * actions through the four events. The builders also fill the lists of meter bars, waveform bars
 * and waveform scales, which SetInputLevel and SetWaveActive restyle later. Every user-facing text
 * goes through Localization.T with a Chinese and an English string.
 */
namespace VoiceChangerNative {
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Automation;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Shapes;

  /// <summary>
  /// The window is sealed and has no XAML; every element below is created in code and laid out with
  /// fixed pixel sizes.
  /// </summary>
  public sealed class MainView : Window {
    /// <summary>
    /// These controls are public so the host can attach its own handlers. Inside this class only
    /// LanguageButton gets a Click handler, and only the nav buttons, StartButton and PreviewButton
    /// are restyled here.
    /// </summary>
    public Button SoundsButton, FavoritesButton, SettingsButton, AddButton, PreviewButton, StartButton, RefreshButton, LanguageButton;
    public TextBox SearchBox;
    public ComboBox InputBox;
    public Slider VolumeSlider;
    public Slider PitchSlider;
    public TextBlock PitchValue;
    public TextBlock CurrentName, StatusText, PreviewText, StartText;
    public Ellipse EngineDot;
    public TextBlock EngineLabel, AccountLabel;

    /// <summary>
    /// Each event is raised with the VoiceInfo stored in the Tag of the clicked card button. Each
    /// raise first checks for subscribers, so clicking a card with no handlers does nothing.
    /// </summary>
    public event Action<VoiceInfo> VoiceChosen, VoicePreviewRequested, VoiceFavoriteRequested;
    /// <summary>
    /// This event is raised only by the dashed ghost card. AddButton in the heading has no handler
    /// attached in this class.
    /// </summary>
    public event Action AddVoiceRequested;

    /// <summary>
    /// Holds the voice cards. It has seven columns: star-width card columns at even indexes 0, 2, 4
    /// and 6, and 18-pixel gutters at 1, 3 and 5. RenderVoices adds one row for every four cards.
    /// </summary>
    private readonly Grid cards;
    private readonly Border soundsScrollBorder;
    /// <summary>
    /// inputBars holds the 12 level-meter rectangles from CreateMicSection in left-to-right order.
    /// waveformBars holds the 37 bars from CreateWaveform.
    /// </summary>
    private readonly List<Rectangle> inputBars = new List<Rectangle>(), waveformBars = new List<Rectangle>();
    /// <summary>
    /// Runs parallel to waveformBars: entry i is the ScaleTransform attached to waveform bar i, and
    /// SetWaveActive animates it.
    /// </summary>
    private readonly List<ScaleTransform> waveformScales = new List<ScaleTransform>();
    /// <summary>
    /// Stays null until the first SetWaveActive call builds it. After that it is reused for every
    /// start and stop.
    /// </summary>
    private System.Windows.Media.Animation.Storyboard waveAnimation;
    private readonly Brush blue = new SolidColorBrush(Color.FromRgb(38, 124, 255));
    /// <summary>
    /// Loaded once per window while the fields initialise. It is null when the embedded image
    /// resource is missing, and CreateArt then falls back to drawn shapes.
    /// </summary>
    private readonly ImageSource designArt = LoadDesignArt();
    private bool waveActive = false;
    // The start button's leading mark: a play glyph, or a stop square while voice changing runs.
    private FrameworkElement startGlyph;

    /// <summary>
    /// Builds the entire visual tree in order: outer frame, title bar, sidebar, then the content
    /// rows top to bottom. The public control fields are all assigned before the constructor
    /// returns.
    /// </summary>
    public MainView() {
      // Equal minimum and maximum sizes pin the window at 1316 by 836. The frame's 18-pixel margin
      // and 1-pixel border leave 1316 − 36 − 2 = 1278 by 836 − 36 − 2 = 798 inside, which is
      // exactly the clip rectangle given to root below.
      Width = 1316; Height = 836; MinWidth = 1316; MaxWidth = 1316; MinHeight = 836; MaxHeight = 836;
      // With no system chrome and a transparent window background, only the rounded frame and its
      // drop shadow are visible. Dragging, minimising and closing therefore come from the custom
      // title bar.
      ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.None; AllowsTransparency = true;
      Background = Brushes.Transparent; FontFamily = new FontFamily("Microsoft YaHei UI");
      Foreground = new SolidColorBrush(Color.FromRgb(14,23,43)); Title = Localization.T("声屿", "Shengyu Voice");

      var frame = new Border { CornerRadius = new CornerRadius(14), BorderBrush = new SolidColorBrush(Color.FromRgb(168,194,229)), BorderThickness = new Thickness(1), Background = Brushes.White, SnapsToDevicePixels = true, Margin = new Thickness(18), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = .26, Color = Color.FromRgb(31,51,84) } };
      // The clip radius of 13 is one less than the frame's corner radius of 14, so children are
      // cut just inside the frame's curved border. Row 0 is the 46-pixel title bar and row 1 takes
      // the rest.
      var root = new Grid { Clip = new System.Windows.Media.RectangleGeometry(new Rect(0,0,1278,798), 13, 13) }; root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) }); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); frame.Child = root;
      root.Children.Add(CreateTitleBar());
      // The sidebar column is a fixed 208 pixels; the content column takes the remaining width.
      var main = new Grid(); main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(208) }); main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); Grid.SetRow(main, 1); root.Children.Add(main);
      main.Children.Add(CreateSidebar());
      // The content rows from the top are: 54 heading, 262 voice cards, 158 current-voice panel,
      // 100 settings strip, and the rest for the start button and status line.
      var content = new Grid { Margin = new Thickness(26, 38, 31, 22) }; content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) }); content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(262) }); content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(158) }); content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100) }); content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); Grid.SetColumn(content, 1); main.Children.Add(content);
      // Heading columns: the title takes the spare width, the search field gets 285 pixels and the
      // clone button 150.
      var heading = new Grid(); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) }); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
      var title = new TextBlock { Text = Localization.T("选一个喜欢的声音", "Choose a voice you like"), FontSize = 32, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }; heading.Children.Add(title);
      var searchField = new Grid();
      // The 42-pixel left padding leaves room for the search icon, which is drawn over the box.
      // The transparent background lets the rounded border behind it show through.
      SearchBox = new TextBox { Height = 44, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 16, Padding = new Thickness(42,0,14,0), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
      AutomationProperties.SetName(SearchBox, Localization.T("搜索声音", "Search voices")); searchField.Children.Add(SearchBox);
      // The placeholder sits on top of the text box but ignores hit testing, so clicks on it still
      // focus the box.
      var placeholder = new TextBlock { Text = Localization.T("搜索声音", "Search voices"), FontSize = 16, Foreground = new SolidColorBrush(Color.FromRgb(111,126,153)), Margin = new Thickness(55,0,0,0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false }; searchField.Children.Add(placeholder);
      // Both handlers use the same rule: the placeholder shows only while the box is empty. An
      // empty box keeps its placeholder even while it has focus.
      SearchBox.TextChanged += delegate { placeholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed; };
      SearchBox.GotKeyboardFocus += delegate { placeholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed; };
      var searchPanel = new Border { Height = 44, CornerRadius = new CornerRadius(18), BorderBrush = new SolidColorBrush(Color.FromRgb(220,229,244)), BorderThickness = new Thickness(1), Background = Brushes.White, Child = searchField }; searchPanel.Margin = new Thickness(0,0,22,0); Grid.SetColumn(searchPanel, 1); heading.Children.Add(searchPanel);
      // The icon is added after the search panel in the same grid column, so it draws above it,
      // inside the space left by the text box padding.
      var searchIcon = SvgIcons.Create("search", 20, DimBrush()); searchIcon.HorizontalAlignment = HorizontalAlignment.Left; searchIcon.Margin = new Thickness(15, 0, 0, 0); searchIcon.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(searchIcon, 1); heading.Children.Add(searchIcon);
      AddButton = new Button { Width = 150, Height = 44, BorderThickness = new Thickness(0), Background = blue, Foreground = Brushes.White, Cursor = Cursors.Hand };
      // The only hover change is a slightly darker blue fill; the border stays unchanged.
      ApplyRoundButton(AddButton, 15, new SolidColorBrush(Color.FromRgb(29,111,232)), null);
      AddButton.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Direction = 270, Opacity = .22, Color = Color.FromRgb(37,106,214) };
      var addContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      var plusIcon = SvgIcons.Create("plus", 20, Brushes.White); plusIcon.Margin = new Thickness(0, 0, 8, 0); addContent.Children.Add(plusIcon);
      addContent.Children.Add(new TextBlock { Text = Localization.T("克隆声音", "Clone voice"), Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
      AddButton.Content = addContent;
      Grid.SetColumn(AddButton, 2); heading.Children.Add(AddButton);
      content.Children.Add(heading);

      // The viewer is 236 pixels tall, the same as one card, so one row of cards shows at a time.
      // Its scroll bar is hidden, but the mouse wheel and vertical touch panning still scroll.
      var cardsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0,14,0,0), Height = 236, VerticalAlignment = VerticalAlignment.Top, PanningMode = PanningMode.VerticalOnly };
      // The loop alternates column widths by index parity: star width for c = 0, 2, 4, 6 and 18
      // pixels for c = 1, 3, 5.
      cards = new Grid(); for (int c = 0; c < 7; c++) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = c % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(18) });
      cardsScroll.Content = cards;
      // This border only wraps the scroll viewer so that it can be placed in content row 1.
      soundsScrollBorder = new Border { Child = cardsScroll };
      Grid.SetRow(soundsScrollBorder, 1); content.Children.Add(soundsScrollBorder);

      // The current-voice panel has three columns: 190 for the name text, the waveform in the star
      // middle, and 206 for the preview button. Its background is a soft left-to-right gradient.
      var info = RoundedPanel(17, new LinearGradientBrush(Color.FromRgb(255,255,255), Color.FromRgb(241,248,255), 0)); info.Margin = new Thickness(0,9,0,0); info.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = .09, Color = Color.FromRgb(38,76,133) }; var infoGrid = new Grid(); infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) }); infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(206) }); info.Child = infoGrid;
      // CurrentName is trimmed with an ellipsis so a long voice label cannot push into the
      // waveform column.
      var currentText = new StackPanel { Margin = new Thickness(28,28,0,0) }; currentText.Children.Add(new TextBlock { Text = Localization.T("当前声音", "Current voice"), FontSize = 16, Foreground = DimBrush(), FontWeight = FontWeights.SemiBold }); CurrentName = new TextBlock { Text = Localization.T("未选择声音", "No voice"), FontSize = 31, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,4,0,0) }; currentText.Children.Add(CurrentName);
      infoGrid.Children.Add(currentText);
      infoGrid.Children.Add(CreateWaveform());
      // The button starts with an empty text content, which is replaced below by an icon and
      // PreviewText.
      PreviewButton = OutlineButton("", 180, 58); PreviewButton.Margin = new Thickness(0,0,22,0); PreviewButton.HorizontalAlignment = HorizontalAlignment.Right; PreviewButton.VerticalAlignment = VerticalAlignment.Center;
      // A disabled preview button de-emphasises: muted fill, muted rim, lower opacity.
      PreviewButton.IsEnabledChanged += delegate {
        bool on = PreviewButton.IsEnabled;
        // Fresh brushes are created on every toggle, so the enabled look always returns to white
        // with a blue rim.
        PreviewButton.Background = on ? Brushes.White : new SolidColorBrush(Color.FromRgb(239,243,249));
        PreviewButton.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(124,173,255)) : new SolidColorBrush(Color.FromRgb(213,223,238));
        PreviewButton.Opacity = on ? 1 : .8;
      };
      var previewContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
      var previewIcon = SvgIcons.Create("play", 24, blue); previewIcon.Margin = new Thickness(0,0,10,0); previewContent.Children.Add(previewIcon);
      PreviewText = new TextBlock { Text = Localization.T("听听效果", "Preview voice"), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = blue }; previewContent.Children.Add(PreviewText);
      PreviewButton.Content = previewContent; Grid.SetColumn(PreviewButton, 2); infoGrid.Children.Add(PreviewButton);
      Grid.SetRow(info, 2); content.Children.Add(info);

      var settings = RoundedPanel(17, Brushes.White); settings.Margin = new Thickness(0,18,0,0);
      // Settings columns: the microphone section takes the spare width, a 1-pixel column holds the
      // divider, and 480 pixels hold volume and pitch.
      var settingsGrid = new Grid(); settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) }); settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(480) }); settings.Child = settingsGrid;
      settingsGrid.Children.Add(CreateMicSection());
      // The divider is inset 17 pixels top and bottom so it does not touch the panel's rounded
      // border.
      var divider = new Border { Background = new SolidColorBrush(Color.FromRgb(221,230,242)), Margin = new Thickness(0,17,0,17) }; Grid.SetColumn(divider, 1); settingsGrid.Children.Add(divider);
      var volumeSection = CreateVolumeSection(); Grid.SetColumn(volumeSection, 2); settingsGrid.Children.Add(volumeSection);
      Grid.SetRow(settings, 3); content.Children.Add(settings);

      var startBar = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,22,0,0) };
      StartButton = new Button { Width = 340, Height = 56, BorderThickness = new Thickness(0), Background = blue, Foreground = Brushes.White, Cursor = Cursors.Hand };
      // As with AddButton, hovering only darkens the blue; the enabled and disabled fills are set
      // by the handler below.
      ApplyRoundButton(StartButton, 17, new SolidColorBrush(Color.FromRgb(29,111,232)), null);
      StartButton.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Direction = 270, Opacity = .3, Color = Color.FromRgb(37,106,214) };
      StartText = new TextBlock { Text = Localization.T("开始变声", "Start voice changing"), FontSize = 23, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
      var startContent = new StackPanel { Orientation = Orientation.Horizontal };
      // The start mark begins as the play glyph, and startGlyph tracks whichever mark is currently
      // in place. SetStartIcon swaps it at index 0 of startContent, and the margin set here is
      // repeated there so the layout does not shift.
      startGlyph = StartGlyph("play");
      startGlyph.Margin = new Thickness(0,1,11,0);
      startContent.Children.Add(startGlyph);
      startContent.Children.Add(StartText);
      StartButton.Content = startContent;
      // Disabled start reads as a recessed step: faint fill, muted mark, no drop shadow.
      StartButton.IsEnabledChanged += delegate {
        bool on = StartButton.IsEnabled;
        // New brushes are built on each change, so the enabled state always returns to the accent
        // blue with white text.
        StartButton.Background = on ? blue : new SolidColorBrush(Color.FromRgb(224,231,241));
        StartButton.Foreground = on ? Brushes.White : new SolidColorBrush(Color.FromRgb(147,161,181));
        StartText.Foreground = StartButton.Foreground;
        // Only a Border mark, which StartGlyph returns for "stop", has its fill changed here.
        // Other marks keep the brush they were built with.
        if (startGlyph is Border) ((Border)startGlyph).Background = on ? Brushes.White : new SolidColorBrush(Color.FromRgb(147,161,181));
        // When the button is enabled again, a new shadow is created with the same settings as the
        // one given at construction.
        StartButton.Effect = on ? new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Direction = 270, Opacity = .3, Color = Color.FromRgb(37,106,214) } : null;
      };
      startBar.Children.Add(StartButton);
      // StatusText starts with a hint string. The host is expected to replace it through the
      // public field.
      StatusText = new TextBlock { Text = Localization.T("选好声音，再点开始", "Choose a voice, then start"), FontSize = 15, Foreground = DimBrush(), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,10,0,0) };
      startBar.Children.Add(StatusText);
      Grid.SetRow(startBar, 4); content.Children.Add(startBar);

      // The frame is wrapped in a plain grid that becomes the window content, so the frame's
      // margin leaves transparent room for its shadow.
      var clipHost = new Grid(); clipHost.Children.Add(frame); Content = clipHost;
    }

    /// <summary>
    /// Clears and rebuilds every card on each call, placing four per row: voice i goes to row i / 4
    /// and column (i % 4) * 2. For six voices, voices 0–3 fill row 0, voices 4 and 5 sit in row 1
    /// at columns 0 and 2, and the ghost card lands at column 4. voices must not be null. A null
    /// favorites set means nothing is starred, and a card is selected only when its Id equals
    /// selectedId.
    /// </summary>
    public void RenderVoices(IList<VoiceInfo> voices, string selectedId, ISet<string> favorites, string emptyMessage = null) {
      cards.Children.Clear(); cards.RowDefinitions.Clear();
      // With no voices, a single 118-pixel row shows a centred message across all seven columns,
      // and no ghost card is added.
      if (voices.Count == 0) {
        cards.RowDefinitions.Add(new RowDefinition { Height = new GridLength(118) });
        // A null or empty emptyMessage falls back to the generic "no voices" text.
        var empty = new TextBlock { Text = string.IsNullOrEmpty(emptyMessage) ? Localization.T("没有可显示的声音。", "No voices to display.") : emptyMessage, FontSize = 15, Foreground = DimBrush(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(30) };
        Grid.SetColumnSpan(empty, 7); cards.Children.Add(empty);
        return;
      }
      for (int i = 0; i < voices.Count; i++) {
        // A new 254-pixel row is added whenever i reaches a multiple of four; that is the
        // 236-pixel card plus an 18-pixel gap.
        if (i % 4 == 0) cards.RowDefinitions.Add(new RowDefinition { Height = new GridLength(254) });
        // The selected and favourite flags are fixed into each card when it is built. After the
        // host changes either one, RenderVoices must be called again to show it.
        var card = CreateVoiceCard(voices[i], selectedId == voices[i].Id, favorites != null && favorites.Contains(voices[i].Id), i);
        Grid.SetColumn(card, (i % 4) * 2); Grid.SetRow(card, i / 4); cards.Children.Add(card);
      }
      // A trailing dashed ghost card invites adding more voices when the last row is not full.
      if (voices.Count % 4 != 0) {
        var ghost = CreateAddGhostCard();
        Grid.SetColumn(ghost, (voices.Count % 4) * 2); Grid.SetRow(ghost, voices.Count / 4); cards.Children.Add(ghost);
      }
    }

    private UIElement CreateAddGhostCard() {
      // The 236-pixel height and top alignment match CreateVoiceCard, so the ghost lines up with
      // the real cards in its row.
      var frame = new Grid { Height = 236, VerticalAlignment = VerticalAlignment.Top };
      // Dashes are 7 units drawn and 6 skipped, measured in multiples of the 2-pixel stroke. The
      // fill is the accent blue at alpha 5, which is barely visible.
      var dash = new System.Windows.Shapes.Rectangle { RadiusX = 19, RadiusY = 19, Stroke = new SolidColorBrush(Color.FromRgb(193,212,239)), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 7, 6 }, Fill = new SolidColorBrush(Color.FromArgb(5, 38, 124, 255)) };
      frame.Children.Add(dash);
      // A transparent button covers the whole ghost so that any click on it raises
      // AddVoiceRequested.
      var add = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FocusVisualStyle = null };
      AutomationProperties.SetName(add, Localization.T("克隆新声音", "Clone a new voice"));
      // This overload adds no hover brushes, so the button never tints; the dashed outline gives
      // the hover feedback instead.
      ApplyRoundButton(add, 18);
      add.Click += delegate { if (AddVoiceRequested != null) AddVoiceRequested(); };
      var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      var badge = new Border { Width = 62, Height = 62, CornerRadius = new CornerRadius(31), Background = new SolidColorBrush(Color.FromRgb(238,245,255)), Child = SvgIcons.Create("plus", 26, blue), Margin = new Thickness(0,0,0,12) }; inner.Children.Add(badge);
      inner.Children.Add(new TextBlock { Text = Localization.T("克隆新声音", "Clone a new voice"), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = DimBrush(), HorizontalAlignment = HorizontalAlignment.Center });
      inner.Children.Add(new TextBlock { Text = Localization.T("下载音色，或导入你的模型", "Download a voice or import your model"), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(139,152,175)), Margin = new Thickness(0,6,0,0), HorizontalAlignment = HorizontalAlignment.Center });
      add.Content = inner;
      frame.Children.Add(add);
      // The hover handlers sit on the outer grid, so the outline brightens wherever the pointer is
      // over the ghost, including over its button.
      frame.MouseEnter += delegate { dash.Stroke = new SolidColorBrush(Color.FromRgb(120,168,255)); };
      frame.MouseLeave += delegate { dash.Stroke = new SolidColorBrush(Color.FromRgb(193,212,239)); };
      return frame;
    }

    /// <summary>
    /// Maps a level to a number of lit bars: rms × 5 is clamped to the range 0 to 1, multiplied by
    /// the 12 meter bars and rounded. For example, rms 0.1 gives 0.5 × 12 = 6 green bars, any rms
    /// of 0.2 or more lights all 12, and zero or negative input lights none.
    /// </summary>
    public void SetInputLevel(double rms) {
      int active = (int)Math.Round(Math.Max(0, Math.Min(1, rms * 5.0)) * inputBars.Count);
      // Every bar gets a new brush on every call: green when its index is below the lit count,
      // grey otherwise.
      for (int i = 0; i < inputBars.Count; i++) inputBars[i].Fill = i < active ? new SolidColorBrush(Color.FromRgb(45,191,100)) : new SolidColorBrush(Color.FromRgb(222,229,239));
    }

    // Idle: the waveform bars are dimmed and still; active: they brighten and pulse.
    public void SetWaveActive(bool active) {
      // Bar opacity switches at once between full and 0.55, matching the 0.55 the bars are created
      // with in CreateWaveform.
      waveActive = active;
      foreach (var bar in waveformBars) bar.Opacity = active ? 1 : .55;
      // The storyboard is built only once, on the first call after the waveform bars exist, and
      // later calls reuse it.
      if (waveAnimation == null && waveformScales.Count > 0) {
        waveAnimation = new System.Windows.Media.Animation.Storyboard();
        for (int i = 0; i < waveformScales.Count; i++) {
          // These index formulas give each bar its own fixed, repeatable variation instead of
          // using random numbers. For bar 0: f = 0, so it pulses from 0.55 to 0.95 over 0.8 s,
          // starting at once. For bar 1: 61 % 17 = 10, so f ≈ 0.588 and it pulses from about 0.73
          // to 1.16; 29 % 13 = 3 gives about 0.96 s, and 41 % 11 = 8 delays its start by about
          // 0.58 s.
          double f = (i * 61 % 17) / 17.0;
          var pulse = new System.Windows.Media.Animation.DoubleAnimation {
            From = 0.55 + f * 0.30, To = 0.95 + f * 0.35,
            Duration = TimeSpan.FromSeconds(0.8 + (i * 29 % 13) / 13.0 * 0.7),
            AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds((i * 41 % 11) / 11.0 * 0.8) };
          // Each animation targets the ScaleY of the matching transform, stretching its bar about
          // its own centre.
          System.Windows.Media.Animation.Storyboard.SetTarget(pulse, waveformScales[i]);
          System.Windows.Media.Animation.Storyboard.SetTargetProperty(pulse, new PropertyPath(ScaleTransform.ScaleYProperty));
          waveAnimation.Children.Add(pulse);
        }
      }
      // Only possible if no waveform bars exist, in which case there is nothing to animate.
      if (waveAnimation == null) return;
      // The storyboard is begun as controllable so that the later Stop(this) call can halt it.
      if (active) waveAnimation.Begin(this, true);
      else {
        waveAnimation.Stop(this);
        // After stopping, every bar is set back to its natural height.
        foreach (var scale in waveformScales) scale.ScaleY = 1;
      }
    }

    /// <summary>
    /// Replaces the leading mark of the start button with the glyph StartGlyph builds for the given
    /// name. It does nothing unless the content is the constructor's StackPanel with the mark at
    /// index 0 and the text after it.
    /// </summary>
    public void SetStartIcon(string glyph) {
      var content = StartButton.Content as StackPanel;
      if (content == null || content.Children.Count < 2) return;
      var mark = StartGlyph(glyph);
      mark.Margin = new Thickness(0,1,11,0);
      content.Children.RemoveAt(0);
      content.Children.Insert(0, mark);
      startGlyph = mark;
      // The IsEnabledChanged handler only runs when the enabled state changes. A stop square
      // swapped in while the button is already disabled would otherwise stay white, so it gets the
      // muted fill here.
      if (!StartButton.IsEnabled && mark is Border) ((Border)mark).Background = new SolidColorBrush(Color.FromRgb(147,161,181));
    }

    /// <summary>
    /// Only the exact string "stop" gives the square; any other name, including null, gives the
    /// play icon.
    /// </summary>
    private static FrameworkElement StartGlyph(string glyph) {
      if (glyph == "stop") {
        // The stop glyph is a fixed-size filled square; the play path mark is larger.
        return new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(4), Background = Brushes.White, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
      }
      var play = SvgIcons.Create("play", 24, Brushes.White); play.VerticalAlignment = VerticalAlignment.Center;
      return play;
    }

    /// <summary>
    /// Highlights exactly one of the two nav buttons and resets the other. SettingsButton is never
    /// restyled here.
    /// </summary>
    public void SetNavigation(bool favorites) { StyleNav(SoundsButton, !favorites); StyleNav(FavoritesButton, favorites); }

    /// <summary>
    /// Title bar columns: the app mark and account label share the star column, then 94 pixels for
    /// the language switch and three 52-pixel chrome buttons.
    /// </summary>
    private UIElement CreateTitleBar() {
      var bar = new Grid { Background = new SolidColorBrush(Color.FromRgb(251,253,255)) };
      bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(94) });
      bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
      bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
      bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
      var appMark = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(25,0,0,0), VerticalAlignment = VerticalAlignment.Center };
      appMark.Children.Add(CreateBrandMark());
      appMark.Children.Add(new TextBlock { Text = Localization.T("声屿", "Shengyu Voice"), FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12,0,0,0) });
      bar.Children.Add(appMark);
      // The account label sits in the same star column as the app mark, right-aligned so it ends
      // next to the language button. It stays empty until SetAccountStatus sets it.
      AccountLabel = new TextBlock { FontSize = 11, Foreground = DimBrush(), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,0,12,0) };
      bar.Children.Add(AccountLabel);
      LanguageButton = new Button { Content = Localization.T("English", "中文"), ToolTip = Localization.T("切换到 English（重启后完整生效）", "Switch to Chinese (fully applied after restart)"), FontSize = 12, Foreground = DimBrush(), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
      ApplyRoundButton(LanguageButton, 8, new SolidColorBrush(Color.FromRgb(232,238,247)), null);
      // Toggling the language refreshes only the window title and this button's own texts. Every
      // other text was built once in the constructor, which is why the message asks the user to
      // restart.
      LanguageButton.Click += delegate {
        Localization.ToggleLanguage();
        Title = Localization.T("声屿", "Shengyu Voice");
        LanguageButton.Content = Localization.T("English", "中文");
        LanguageButton.ToolTip = Localization.T("切换到 English（重启后完整生效）", "Switch to Chinese (fully applied after restart)");
        MessageBox.Show(Localization.T("语言偏好已保存。请关闭并重新打开程序，以完整应用界面语言。", "Language preference saved. Close and reopen the app to apply it across the interface."), Localization.T("语言", "Language"), MessageBoxButton.OK, MessageBoxImage.Information);
      };
      Grid.SetColumn(LanguageButton, 1); bar.Children.Add(LanguageButton);
      var minimize = ChromeButton("minus"); minimize.Click += delegate { WindowState = WindowState.Minimized; }; Grid.SetColumn(minimize, 2); bar.Children.Add(minimize);
      // The window has a fixed size, so the maximize control is shown disabled.
      var maximize = ChromeButton("maximize"); maximize.IsEnabled = false; maximize.Opacity = .8; Grid.SetColumn(maximize, 3); bar.Children.Add(maximize);
      var close = ChromeButton("close"); close.Click += delegate { Close(); }; Grid.SetColumn(close, 4); bar.Children.Add(close);
      // DragMove is called only while the left button is pressed, since WPF throws if DragMove
      // runs without it.
      bar.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
      return bar;
    }

    /// <summary>
    /// Sidebar rows: 32 top gap, 62 Voices, 62 Favorites, a stretch filler, the 44-pixel engine
    /// strip, an 18-pixel gap, and 62 Settings, which keeps Settings pinned to the bottom.
    /// </summary>
    private UIElement CreateSidebar() {
      var side = new Grid { Background = new LinearGradientBrush(Color.FromRgb(252,254,255),Color.FromRgb(246,250,255),90) };
      side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) }); side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
      SoundsButton = NavButton("mic", Localization.T("声音", "Voices")); FavoritesButton = NavButton("star", Localization.T("收藏", "Favorites")); SettingsButton = NavButton("settings", Localization.T("设置", "Settings"));
      Grid.SetRow(SoundsButton, 1); Grid.SetRow(FavoritesButton, 2); Grid.SetRow(SettingsButton, 6);
      side.Children.Add(SoundsButton); side.Children.Add(FavoritesButton); side.Children.Add(SettingsButton);
      var engineStrip = new Border { CornerRadius = new CornerRadius(13), Margin = new Thickness(12,0,12,0), Background = new SolidColorBrush(Color.FromArgb(14,38,124,255)), BorderBrush = new SolidColorBrush(Color.FromRgb(219,232,250)), BorderThickness = new Thickness(1) };
      var engineRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      // The dot and label start grey with a "starting" text until SetEngineStatus is first called.
      EngineDot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(151,165,188)), VerticalAlignment = VerticalAlignment.Center }; EngineDot.Margin = new Thickness(0,0,7,0);
      EngineLabel = new TextBlock { Text = Localization.T("引擎启动中…", "Starting engine…"), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(120,134,158)), VerticalAlignment = VerticalAlignment.Center };
      engineRow.Children.Add(EngineDot); engineRow.Children.Add(EngineLabel);
      engineStrip.Child = engineRow; Grid.SetRow(engineStrip, 4); side.Children.Add(engineStrip);
      // Voices is the active section when the window opens; SetNavigation changes it later.
      StyleNav(SoundsButton, true);
      return side;
    }

    /// <summary>
    /// A connected engine gets a green dot and dark-green "running" text; otherwise the dot turns
    /// grey and the label reads "not connected". The early return covers calls made before the
    /// sidebar fields exist.
    /// </summary>
    public void SetEngineStatus(bool connected) {
      if (EngineDot == null || EngineLabel == null) return;
      EngineDot.Fill = new SolidColorBrush(connected ? Color.FromRgb(46,184,94) : Color.FromRgb(151,165,188));
      EngineLabel.Text = connected ? Localization.T("运行正常", "Running normally") : Localization.T("未连接", "Not connected");
      EngineLabel.Foreground = new SolidColorBrush(connected ? Color.FromRgb(58,128,88) : Color.FromRgb(120,134,158));
    }

    /// <summary>
    /// A null text is shown as empty, clearing the label.
    /// </summary>
    public void SetAccountStatus(string text) { if (AccountLabel != null) AccountLabel.Text = text ?? ""; }

    private UIElement CreateWaveform() {
      // A fixed outline of 37 bar heights. Only their ratios matter, because the Viewbox below
      // stretches the whole panel.
      int[] heights = { 8,12,18,29,49,67,45,25,14,10,18,34,57,80,59,36,20,13,10,14,23,39,61,88,64,41,27,17,12,9,13,25,37,29,18,12,8 };
      var bars = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      foreach (int height in heights) {
        var bar = new Rectangle { Width = 4, Height = height, RadiusX = 3, RadiusY = 3, Margin = new Thickness(2,0,2,0),
          Fill = new LinearGradientBrush(Color.FromRgb(112,169,255), Color.FromRgb(169,207,255), 90), Opacity = .55 };
        // The transform origin is the bar's centre, so pulses from SetWaveActive grow up and down
        // evenly.
        var scale = new ScaleTransform(1, 1); bar.RenderTransform = scale; bar.RenderTransformOrigin = new Point(.5, .5);
        waveformScales.Add(scale); waveformBars.Add(bar); bars.Children.Add(bar);
      }
      // With Stretch.Fill the panel's natural size of 37 × 8 = 296 by 88 pixels is stretched to
      // 500 by 90. Bars widen by about 1.69×, and the tallest bar of 88 nearly fills the height.
      var fitted = new Viewbox { Width = 500, Height = 90, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      fitted.Child = bars; Grid.SetColumn(fitted, 1);
      return fitted;
    }

    private UIElement CreateMicSection() {
      var panel = new Grid { Margin = new Thickness(28,0,20,0) };
      // Mic section columns: 38 for the icon, 80 for the label, the star-width device list, 43 for
      // the refresh button, and 102 for the level meter.
      panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) }); panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43) }); panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(102) });
      panel.Children.Add(MicrophoneIcon());
      var label = new TextBlock { Text = Localization.T("麦克风", "Mic"), FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(label, 1); panel.Children.Add(label);
      InputBox = new ComboBox { Height = 44, FontSize = 16, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10,0,8,0), BorderBrush = new SolidColorBrush(Color.FromRgb(215,225,241)) };
      AutomationProperties.SetName(InputBox, Localization.T("麦克风", "Microphone"));
      // The themed combo receives its own placeholder text; device items are added by whatever
      // code owns InputBox.
      NativeTheme.ApplyCombo(InputBox, Localization.T("选择麦克风", "Select mic"));
      Grid.SetColumn(InputBox, 2); panel.Children.Add(InputBox);
      // The button comes from NativeTheme, but its content is replaced here with a 20-pixel
      // refresh icon in the accent blue.
      RefreshButton = NativeTheme.IconButton("refresh", Localization.T("刷新设备", "Refresh devices")); RefreshButton.Content = SvgIcons.Create("refresh", 20, blue);
      Grid.SetColumn(RefreshButton, 3); panel.Children.Add(RefreshButton);
      var bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      // Bars are added to inputBars left to right, so SetInputLevel lights the meter from the
      // left.
      for (int i = 0; i < 12; i++) { var bar = new Rectangle { Width = 9, Height = 30, RadiusX = 4.5, RadiusY = 4.5, Margin = new Thickness(3,0,3,0), Fill = new SolidColorBrush(Color.FromRgb(222,229,239)) }; bars.Children.Add(bar); inputBars.Add(bar); }
      Grid.SetColumn(bars, 4); panel.Children.Add(bars);
      return panel;
    }

    private UIElement CreateVolumeSection() {
      var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24,0,20,0) };
      panel.Children.Add(SpeakerIcon());
      panel.Children.Add(new TextBlock { Text = Localization.T("音量", "Volume"), FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,12,0) });
      // Volume runs from 0 to 1 and starts at 0.7.
      VolumeSlider = new Slider { Minimum = 0, Maximum = 1, Value = .7, Width = 130, VerticalAlignment = VerticalAlignment.Center, Foreground = blue };
      AutomationProperties.SetName(VolumeSlider, Localization.T("音量", "Volume"));
      ApplySliderTemplate(VolumeSlider); panel.Children.Add(VolumeSlider);
      var audioSettings = SvgIcons.Create("audio", 22, DimBrush()); audioSettings.Margin = new Thickness(22,0,0,0); audioSettings.VerticalAlignment = VerticalAlignment.Center; panel.Children.Add(audioSettings);
      // The pitch slider shares the volume slider's template and snaps to whole semitones.
      panel.Children.Add(new TextBlock { Text = Localization.T("音调", "Pitch"), FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,10,0), ToolTip = Localization.T("升高或降低变声后的声音频率", "Raise or lower the changed voice's frequency") });
      // Pitch runs from −12 to +12 and starts at 0.
      PitchSlider = new Slider { Minimum = -12, Maximum = 12, Value = 0, Width = 120, VerticalAlignment = VerticalAlignment.Center, Foreground = blue, IsSnapToTickEnabled = true, TickFrequency = 1 };
      AutomationProperties.SetName(PitchSlider, Localization.T("音调", "Pitch"));
      ApplySliderTemplate(PitchSlider); panel.Children.Add(PitchSlider);
      // The readout starts at "0". Nothing in this class updates it when the slider moves; the
      // host has to write it.
      PitchValue = new TextBlock { Text = "0", FontSize = 14, Foreground = DimBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,0,0), Width = 24 };
      panel.Children.Add(PitchValue);
      return panel;
    }

    /// <summary>
    /// Builds one 236-pixel card as a stack of layers in a grid. A full-size transparent select
    /// button is at the bottom; above it come the art, the selected check badge, the favourite
    /// star, the preview button and the name. Later children draw on top, so the star and the
    /// preview button receive their own clicks.
    /// </summary>
    private UIElement CreateVoiceCard(VoiceInfo voice, bool selected, bool favorite, int index) {
      // The resting border brush is kept so the mouse-leave handler can restore it exactly.
      var restBorder = selected ? blue : new SolidColorBrush(Color.FromRgb(225,233,245));
      // A selected card ignores the art background and uses a flat pale blue with a 3-pixel accent
      // border. ClipToBounds keeps the art inside the card.
      var outer = new Border { Height = 236, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(19), BorderThickness = new Thickness(selected ? 3 : 1), BorderBrush = restBorder, Background = selected ? new SolidColorBrush(Color.FromRgb(240,247,255)) : CardBrush(voice.Art), ClipToBounds = true };
      if (selected) outer.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Opacity = .25, Color = Color.FromRgb(56,124,255) };
      // Hover styling applies only to unselected cards: a 2-pixel light-blue border and a soft
      // shadow. Leaving removes the shadow and restores the 1-pixel border.
      outer.MouseEnter += delegate { if (selected) return; outer.BorderBrush = new SolidColorBrush(Color.FromRgb(151,187,245)); outer.BorderThickness = new Thickness(2); outer.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = .16, Color = Color.FromRgb(38,76,133) }; };
      outer.MouseLeave += delegate { if (selected) return; outer.BorderBrush = restBorder; outer.BorderThickness = new Thickness(1); outer.Effect = null; };
      var content = new Grid(); outer.Child = content;
      // The voice travels in the button's Tag, and the click handler reads it back from the
      // sender.
      var choose = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Tag = voice, FocusVisualStyle = null };
      AutomationProperties.SetName(choose, Localization.T("选择", "Select ") + voice.Label);
      ApplyRoundButton(choose, 18);
      choose.Click += delegate(object sender, RoutedEventArgs e) { if (VoiceChosen != null) VoiceChosen((VoiceInfo)((Button)sender).Tag); };
      content.Children.Add(choose);
      // Art well clipped to its inset; clicks fall through to the base.
      var artWell = new Grid { IsHitTestVisible = false, Margin = new Thickness(8,7,8,48), ClipToBounds = true };
      artWell.Children.Add(CreateArt(voice.Art, index)); content.Children.Add(artWell);
      if (selected) {
        // The check badge is drawn only on the selected card, in its top-right corner.
        var check = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = blue, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0,15,15,0), Child = SvgIcons.Create("check", 23, Brushes.White) }; content.Children.Add(check);
      }
      // The favourite star is faint until hover or favouriting reveals it.
      var favoriteButton = new Button { Foreground = favorite ? new SolidColorBrush(Color.FromRgb(238,161,41)) : new SolidColorBrush(Color.FromRgb(124,138,161)), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Opacity = favorite ? 1 : .32, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(11,10,0,0), Tag = voice };
      // A favourite shows a filled star in orange; otherwise an outline star in grey. The icon
      // takes the button's Foreground brush.
      favoriteButton.Content = SvgIcons.Create(favorite ? "star-filled" : "star", 20, favoriteButton.Foreground);
      favoriteButton.Width = 32; favoriteButton.Height = 32;
      ApplyRoundButton(favoriteButton, 9);
      // Unfavourited stars go from 0.32 opacity to 0.95 on hover and back on leave; favourited
      // stars stay at full opacity.
      favoriteButton.MouseEnter += delegate { favoriteButton.Opacity = favorite ? 1 : .95; };
      // The accessible name joins an action phrase with the label. The English phrases end in a
      // space and the Chinese ones do not, so both read correctly.
      AutomationProperties.SetName(favoriteButton, Localization.T(favorite ? "取消收藏" : "收藏", favorite ? "Remove from favorites " : "Add to favorites ") + voice.Label);
      favoriteButton.MouseLeave += delegate { favoriteButton.Opacity = favorite ? 1 : .32; };
      // The favourite click is marked handled so the routed Click stops bubbling beyond this
      // button.
      favoriteButton.Click += delegate(object sender, RoutedEventArgs e) { if (VoiceFavoriteRequested != null) VoiceFavoriteRequested((VoiceInfo)((Button)sender).Tag); e.Handled = true; };
      content.Children.Add(favoriteButton);
      // Preview is a softer secondary action: translucent white wash, hairline rim and a play triangle.
      var listen = new Button { Width = 46, Height = 46, Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), BorderBrush = new SolidColorBrush(Color.FromRgb(217,227,243)), BorderThickness = new Thickness(1), Content = Triangle(DimBrush(), 16), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0,0,0,49), Tag = voice };
      AutomationProperties.SetName(listen, Localization.T("试听", "Preview ") + voice.Label);
      ApplyRoundButton(listen, 25);
      // Hover deepens the wash from alpha 210 to 240 and turns the rim light blue; leaving
      // restores both.
      listen.MouseEnter += delegate { listen.BorderBrush = new SolidColorBrush(Color.FromRgb(151,187,245)); listen.Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)); };
      listen.MouseLeave += delegate { listen.BorderBrush = new SolidColorBrush(Color.FromRgb(217,227,243)); listen.Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)); };
      // Like the star, the preview click is marked handled after the event is raised.
      listen.Click += delegate(object sender, RoutedEventArgs e) { if (VoicePreviewRequested != null) VoicePreviewRequested((VoiceInfo)((Button)sender).Tag); e.Handled = true; };
      content.Children.Add(listen);
      var name = new TextBlock { Text = voice.Label, FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10,0,10,18) };
      content.Children.Add(name);
      return outer;
    }

    /// <summary>
    /// When the design image is loaded, every art name except "orb" is cropped from it. "orb" is
    /// always drawn as a gradient circle. Without the image, "bars", "stones" and "ribbon" get
    /// their drawn versions and any other name falls back to SoftWave.
    /// </summary>
    private UIElement CreateArt(string art, int index) {
      if (designArt != null && art != "orb") return ReferenceIllustration(art);
      if (art == "bars") return Bars(); if (art == "stones") return Stones(); if (art == "ribbon") return Ribbon(); if (art == "orb") return new Ellipse { Width = 88, Height = 88, Fill = new RadialGradientBrush(Color.FromRgb(211,239,255), Color.FromRgb(56,141,243)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      return SoftWave();
    }

    private static ImageSource LoadDesignArt() {
      // The image is read from an embedded resource by its manifest name, and null is returned
      // when that resource is absent.
      using (var stream = typeof(MainView).Assembly.GetManifestResourceStream("VoiceChangerNative.DesktopDesign")) {
        if (stream == null) return null;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        // OnLoad caching reads the whole stream during EndInit, so the using block can dispose the
        // stream afterwards. Freezing makes the image immutable.
        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
      }
    }

    /// <summary>
    /// Picks a pixel rectangle in the design image for each art name, and the size to draw it at.
    /// Any name other than "bars", "stones" or "ribbon" uses the last rectangle.
    /// </summary>
    private UIElement ReferenceIllustration(string art) {
      Rect rect; double width, height;
      if (art == "bars") { rect = new Rect(681,231,153,129); width = 124; height = 104; }
      else if (art == "stones") { rect = new Rect(1308,222,168,139); width = 137; height = 113; }
      else if (art == "ribbon") { rect = new Rect(932,217,277,161); width = 224; height = 130; }
      else { rect = new Rect(305,226,276,132); width = 224; height = 107; }
      // The pixel rectangle is turned into relative viewbox units by dividing by 1586 and 992, so
      // the crop assumes the image has those dimensions. For "bars": 681 / 1586 ≈ 0.429, 231 / 992
      // ≈ 0.233, 153 / 1586 ≈ 0.096 and 129 / 992 ≈ 0.130. That crop is then drawn at 124 by 104.
      var brush = new ImageBrush(designArt) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Viewbox = new Rect(rect.X / 1586, rect.Y / 992, rect.Width / 1586, rect.Height / 992) };
      var feather = new RadialGradientBrush { RadiusX = .64, RadiusY = .65 };
      // The mask is fully opaque out to 68% of the gradient radius and fades to transparent at its
      // rim, so the crop's hard edges blend into the card.
      feather.GradientStops.Add(new GradientStop(Colors.White, 0)); feather.GradientStops.Add(new GradientStop(Colors.White, .68)); feather.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
      // The art is lifted 11 pixels to sit higher in the art well. It ignores hit testing, so
      // clicks reach the card's select button.
      return new Border { Width = width, Height = height, Background = brush, OpacityMask = feather, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransform = new TranslateTransform(0, -11), IsHitTestVisible = false };
    }

    private UIElement SoftWave() {
      // A uniform Viewbox scales the 260 by 150 canvas by the smaller ratio, 205 / 260 ≈ 0.79
      // against 132 / 150 = 0.88. The drawing therefore ends up about 205 by 118.
      var viewbox = new Viewbox { Stretch = Stretch.Uniform, Width = 205, Height = 132 };
      var canvas = new Canvas { Width = 260, Height = 150 };
      // Two overlapping filled paths: a faint back wave and a stronger front wave, each with a
      // gradient that fades in opacity across its width.
      var back = new System.Windows.Shapes.Path { Fill = new LinearGradientBrush(Color.FromArgb(30,71,140,255), Color.FromArgb(4,71,140,255),0), Data = Geometry.Parse("M0,114 C37,80 56,141 94,105 C127,73 153,21 188,73 C216,113 236,101 260,72 L260,132 C229,126 210,143 181,122 C147,97 127,139 93,132 C53,123 35,129 0,137 Z") };
      var front = new System.Windows.Shapes.Path { Fill = new LinearGradientBrush(Color.FromArgb(185,165,204,255), Color.FromArgb(68,82,146,244),0), Data = Geometry.Parse("M0,109 C33,77 55,131 86,113 C120,93 139,40 169,65 C201,92 218,126 260,82 L260,109 C223,143 199,123 171,102 C143,81 121,128 91,137 C55,146 33,98 0,133 Z") };
      canvas.Children.Add(back); canvas.Children.Add(front); viewbox.Child = canvas; return viewbox;
    }

    private UIElement Ribbon() {
      // Uses the same Viewbox and canvas sizes as SoftWave, so both drawings scale identically.
      var viewbox = new Viewbox { Stretch = Stretch.Uniform, Width = 205, Height = 132 };
      var canvas = new Canvas { Width = 260, Height = 150 };
      var back = new System.Windows.Shapes.Path { Fill = new LinearGradientBrush(Color.FromArgb(52,246,196,240), Color.FromArgb(4,248,161,219),0), Data = Geometry.Parse("M0,123 C35,52 74,29 112,88 C144,137 159,140 186,55 C203,0 233,17 260,62 L260,115 C231,95 213,104 189,122 C159,145 137,109 109,102 C73,92 45,135 0,143 Z") };
      var front = new System.Windows.Shapes.Path { Fill = new LinearGradientBrush(Color.FromArgb(180,246,191,241), Color.FromArgb(112,232,100,195),0), Data = Geometry.Parse("M0,117 C37,62 68,48 101,82 C132,114 151,131 177,69 C196,22 228,30 260,63 L260,89 C229,57 204,67 183,100 C153,145 132,117 104,105 C71,91 39,119 0,139 Z") };
      canvas.Children.Add(back); canvas.Children.Add(front); viewbox.Child = canvas; return viewbox;
    }

    private UIElement Bars() {
      // Seven bars rise symmetrically to a peak of 113 in the middle.
      int[] heights = {29,47,78,113,78,47,29}; var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      foreach (int height in heights) panel.Children.Add(new Rectangle { Width = 13, Height = height, RadiusX = 7, RadiusY = 7, Margin = new Thickness(4,0,4,0), Fill = new LinearGradientBrush(Color.FromRgb(115,177,255), Color.FromRgb(67,145,249), 90) });
      return panel;
    }

    private UIElement Stones() {
      // The three ellipses share almost the same centre x: 79 + 78 / 2 = 118, 58 + 119 / 2 = 117.5
      // and 48 + 139 / 2 = 117.5. This stacks them from narrow at the top to wide at the bottom.
      var canvas = new Canvas(); var large = Stone(78, 29); Canvas.SetLeft(large,79); Canvas.SetTop(large,19); var mid = Stone(119, 39); Canvas.SetLeft(mid,58); Canvas.SetTop(mid,54); var small = Stone(139, 51); Canvas.SetLeft(small,48); Canvas.SetTop(small,91); canvas.Children.Add(large); canvas.Children.Add(mid); canvas.Children.Add(small); return canvas;
    }

    /// <summary>
    /// Each call returns a new ellipse with a radial blue gradient at 0.88 opacity.
    /// </summary>
    private Ellipse Stone(double width, double height) { return new Ellipse { Width = width, Height = height, Fill = new RadialGradientBrush(Color.FromRgb(190,215,246), Color.FromRgb(63,98,142)), Opacity=.88 }; }

    private Border RoundedPanel(double radius, Brush background) {
      // The shared look for the current-voice and settings panels: a rounded corner, a 1-pixel
      // pale rim and the given background.
      return new Border { CornerRadius = new CornerRadius(radius), BorderBrush = new SolidColorBrush(Color.FromRgb(220,231,245)), BorderThickness = new Thickness(1), Background = background };
    }

    private Button NavButton(string icon, string text) {
      var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0) };
      // The icon is created with the dim brush. StyleNav later rebuilds it in the active colour.
      var iconView = SvgIcons.Create(icon, 24, DimBrush()); iconView.Margin = new Thickness(0,0,12,0); content.Children.Add(iconView);
      content.Children.Add(new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
      var button = new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = DimBrush(), Margin = new Thickness(10,2,10,2), Cursor = Cursors.Hand };
      // Nav items get a light hover fill so they read as clickable.
      ApplyRoundButton(button, 14, new SolidColorBrush(Color.FromRgb(235,243,255)), null);
      return button;
    }

    private void StyleNav(Button button, bool active) {
      // The active button gets a pale-blue gradient and accent text; the inactive one goes
      // transparent with dim text.
      if (active) { button.Background = new LinearGradientBrush(Color.FromRgb(233,243,255), Color.FromRgb(220,235,255),0); button.Foreground = blue; }
      else { button.Background = Brushes.Transparent; button.Foreground = DimBrush(); }
      var content = button.Content as StackPanel;
      // The icon was created with a fixed brush, so it is recreated in the button's new
      // Foreground. The icon's Tag is passed back to SvgIcons.Create as the name, and its margin
      // is copied across.
      if (content != null && content.Children.Count > 0) { var icon = content.Children[0] as FrameworkElement; if (icon != null) { var replacement = SvgIcons.Create(Convert.ToString(icon.Tag), 24, button.Foreground); replacement.Margin = icon.Margin; content.Children.RemoveAt(0); content.Children.Insert(0, replacement); } }
    }

    private Button OutlineButton(string text, double width, double height) {
      // The text argument becomes the initial content; callers can replace it, as PreviewButton
      // does.
      var button = new Button { Content = text, Width = width, Height = height, Background = Brushes.White, Foreground = blue, BorderBrush = new SolidColorBrush(Color.FromRgb(124,173,255)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
      // Hover lightens the fill to a pale blue and brightens the rim.
      ApplyRoundButton(button, 15, new SolidColorBrush(Color.FromRgb(240,248,255)), new SolidColorBrush(Color.FromRgb(127,176,255)));
      return button;
    }

    private Button ChromeButton(string icon) {
      // Chrome buttons show a 17-pixel dim icon on a transparent background.
      var button = new Button { Content = SvgIcons.Create(icon, 17, DimBrush()), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
      ApplyRoundButton(button, 8, new SolidColorBrush(Color.FromRgb(232,238,247)), null);
      return button;
    }

    private void ApplyRoundButton(Button button, double radius) {
      // With no hover brushes, ApplyRoundButton adds no trigger, so the button looks the same
      // under the pointer.
      ApplyRoundButton(button, radius, null, null);
    }

    /// <summary>
    /// Replaces the button's whole template with a rounded Border named "frame" whose fill, rim and
    /// thickness follow the button's own properties, and centres the content inside it. Because the
    /// stock template is gone, the only hover or disabled looks are the ones set here or by the
    /// callers' handlers.
    /// </summary>
    private void ApplyRoundButton(Button button, double radius, Brush hoverBackground, Brush hoverBorder) {
      var template = new ControlTemplate(typeof(Button));
      var frame = new FrameworkElementFactory(typeof(Border)); frame.Name = "frame";
      frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
      // Template bindings mean later changes to the button's Background or BorderBrush, such as
      // StyleNav or the IsEnabledChanged handlers, show up at once.
      frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
      frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
      frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
      var content = new FrameworkElementFactory(typeof(ContentPresenter));
      content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
      content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
      content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
      frame.AppendChild(content); template.VisualTree = frame;
      // The hover trigger is added only when at least one hover brush is given. Its setters target
      // "frame" by name and apply only while the mouse is over the button.
      if (hoverBackground != null || hoverBorder != null) {
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        if (hoverBackground != null) hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBackground, "frame"));
        if (hoverBorder != null) hover.Setters.Add(new Setter(Border.BorderBrushProperty, hoverBorder, "frame"));
        template.Triggers.Add(hover);
      }
      button.Template = template;
      // Clearing the focus visual style removes the dashed keyboard focus rectangle.
      button.FocusVisualStyle = null;
    }

    private void ApplySliderTemplate(Slider slider) {
      // Clicking anywhere on the track moves the thumb straight to that point instead of stepping
      // toward it.
      slider.IsMoveToPointEnabled = true;
      slider.Height = 28;
      // The track must be named PART_Track for the slider to find it. Its Value is bound two-way
      // to the slider, so dragging updates the slider's Value. The part left of the thumb is drawn
      // in the accent colour, the part right of it in a pale grey, and the thumb is a 26-pixel
      // white circle.
      slider.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>\n              <Grid Height='28'><Track x:Name='PART_Track' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{Binding Value, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'>\n                <Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'>\n                  <RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='8' CornerRadius='4' Background='#267CFF'/></ControlTemplate></RepeatButton.Template>\n                </RepeatButton></Track.DecreaseRepeatButton>\n                <Track.Thumb><Thumb Width='26' Height='26'>\n                  <Thumb.Template><ControlTemplate TargetType='Thumb'><Ellipse Fill='White' Stroke='#267CFF' StrokeThickness='1.6'/></ControlTemplate></Thumb.Template>\n                </Thumb></Track.Thumb>\n                <Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Focusable='False'>\n                  <RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='8' CornerRadius='4' Background='#DAE2EF'/></ControlTemplate></RepeatButton.Template>\n                </RepeatButton></Track.IncreaseRepeatButton>\n              </Track></Grid></ControlTemplate>");
    }

    private UIElement Triangle(Brush color, double size) {
      // The play icon is drawn 6 pixels larger than the requested size, so the card preview's 16
      // gives a 22-pixel icon.
      return SvgIcons.Create("play", size + 6, color);
    }

    private UIElement MicrophoneIcon() {
      return SvgIcons.Create("mic", 26, DimBrush());
    }

    private UIElement SpeakerIcon() {
      return SvgIcons.Create("speaker", 26, DimBrush());
    }

    // Five rounded waveform bars in the accent blue form the title-bar app mark.
    private UIElement CreateBrandMark() {
      var container = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      // Five bar heights peaking at 25 in the middle.
      int[] heights = { 11, 18, 25, 16, 9 };
      foreach (int height in heights) {
        container.Children.Add(new System.Windows.Shapes.Rectangle {
          Width = 3, Height = height, RadiusX = 2, RadiusY = 2,
          Fill = blue, Margin = new Thickness(2,0,2,0), VerticalAlignment = VerticalAlignment.Center });
      }
      return container;
    }

    /// <summary>
    /// Returns a new brush on every call, so no caller shares a brush instance with another.
    /// </summary>
    private Brush DimBrush() { return new SolidColorBrush(Color.FromRgb(78,94,123)); }

    /// <summary>
    /// Only "ribbon" and "stones" get their own 45-degree tints, pinkish and cool blue; every other
    /// name gets a near-white gradient. Selected cards do not use this brush.
    /// </summary>
    private Brush CardBrush(string art) {
      if (art == "ribbon") return new LinearGradientBrush(Color.FromRgb(255,250,255), Color.FromRgb(255,247,251),45);
      if (art == "stones") return new LinearGradientBrush(Color.FromRgb(248,251,255), Color.FromRgb(238,244,252),45);
      return new LinearGradientBrush(Color.FromRgb(248,251,255), Color.FromRgb(255,255,255),45);
    }

  }
}
