/*
 * Builds the borderless sign-in and component-setup windows, and keeps the chosen server, account
 * name and an optional remembered password on disk. LoginView collects the fields and raises
 * LoginRequested or RegisterRequested according to its mode. A handler can then call SetBusy,
 * SetStatus or ShowRegistrationSubmitted on the window while the work runs. SetupView only
 * displays progress: its text blocks and bar are public for the caller to update, and ShowFailure
 * switches it to a failure layout. ServerConfig is created only through Load, which fixes the file
 * path that Save and the password methods share afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
namespace VoiceChangerNative
{
    /// <summary>
    /// Fixed-size, chromeless sign-in window that also serves as a registration form. Its controls
    /// are public fields so the code handling the events can read the entered values directly.
    /// </summary>
    public sealed class LoginView : Window
    {
        public TextBox ServerBox, UserBox;
        public PasswordBox PasswordBox, ConfirmPasswordBox;
        public Button LoginButton, ModeButton, CloseButton, LanguageButton;
        public TextBlock StatusText;
        public CheckBox RememberBox;
        /// <summary>
        /// Set only when the language button closes the window, so the code that showed the dialog
        /// can tell a language switch apart from Escape or the close button.
        /// </summary>
        public bool LanguageChanged { get; private set; }
        public bool RegisterMode { get; private set; }
        /// <summary>
        /// Kept so that SetBusy re-enables ServerBox after busy work only when the server field was
        /// editable to begin with.
        /// </summary>
        public bool ServerEditable;
        public event Action LoginRequested;
        public event Action RegisterRequested;
        /// <summary>
        /// Null server, user or password values become empty strings. A non-empty password passed
        /// in starts the window with RememberBox ticked.
        /// </summary>
        public LoginView(string server, string user, string password, bool serverEditable)
        {
            Title = Localization.T("声屿 · 登录", "Shengyu · Sign in");
            // Equal min and max sizes plus NoResize keep the window size fixed. AllowsTransparency
            // requires WindowStyle.None, and with the transparent background it lets the rounded
            // Border below show its corners and drop shadow.
            Width = 440; Height = 500; MinWidth = Width; MaxWidth = Width; MinHeight = Height; MaxHeight = Height; ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; FontFamily = new FontFamily("Microsoft YaHei UI");
            // Enter takes the same path as the main button, but only while LoginButton is enabled,
            // so SetBusy(true) also blocks submission from the keyboard. Escape closes the window
            // even while busy.
            PreviewKeyDown += (sender, args) => { if (args.Key == Key.Return && LoginButton.IsEnabled) { DoClick(); } if (args.Key == Key.Escape) { Close(); } };
            Border outer = new Border { CornerRadius = new CornerRadius(14), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(168, 194, 229)), BorderThickness = new Thickness(1) };
            outer.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.26, Color = Color.FromRgb(31, 51, 84) };
            // The Border is added first, so the close button and panel placed later in the same
            // Grid cell draw on top of it.
            Grid outerGrid = new Grid();
            outerGrid.Children.Add(outer);
            CloseButton = NativeTheme.IconButton("close", Localization.T("关闭", "Close")); CloseButton.HorizontalAlignment = HorizontalAlignment.Right; CloseButton.VerticalAlignment = VerticalAlignment.Top; CloseButton.Margin = new Thickness(0, 14, 14, 0); CloseButton.Click += (a, b) => Close(); outerGrid.Children.Add(CloseButton);
            StackPanel panel = new StackPanel { Margin = new Thickness(34, 27, 34, 24) };
            StackPanel mark = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            int[] heights = new[] { 11, 18, 25, 16, 9 };
            foreach (int height in heights) mark.Children.Add(new Rectangle { Width = 3, Height = height, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(Color.FromRgb(38, 124, 255)), Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center });
            mark.Children.Add(new TextBlock { Text = Localization.T("声屿", "Shengyu Voice"), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(23, 36, 61)) });
            panel.Children.Add(mark);
            panel.Children.Add(new TextBlock { Text = Localization.T("登录后自动准备并更新声音组件", "Sign in to set up your voice components"), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 154)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 10) });
            LanguageButton = NativeTheme.SecondaryButton("settings", Localization.T("English", "中文"), 118, 30);
            LanguageButton.HorizontalAlignment = HorizontalAlignment.Center;
            // Switching language closes the dialog instead of relabelling it, because every text
            // here is chosen once in the constructor. LanguageChanged records why the window
            // closed.
            LanguageButton.Click += (a, b) => { LanguageChanged = true; Localization.ToggleLanguage(); Close(); };
            panel.Children.Add(LanguageButton);
            ServerEditable = serverEditable;
            ServerBox = new TextBox { Height = 42, FontSize = 14 }; NativeTheme.ApplyTextBox(ServerBox); ServerBox.Text = server ?? "";
            ServerBox.IsEnabled = serverEditable;
            // When the server is not editable, ServerBox is still created, because SetBusy and
            // callers reference it, but neither the box nor its label is added to the panel.
            if (!serverEditable) ServerBox.Visibility = Visibility.Collapsed; else panel.Children.Add(Label(Localization.T("服务器地址", "Server address")));
            if (serverEditable) panel.Children.Add(ServerBox);
            panel.Children.Add(Label(Localization.T("账号", "Account")));
            UserBox = new TextBox { Height = 42, FontSize = 14 }; NativeTheme.ApplyTextBox(UserBox); UserBox.Text = user ?? "";
            panel.Children.Add(UserBox);
            panel.Children.Add(Label(Localization.T("密码", "Password")));
            PasswordBox = new PasswordBox { Height = 42, FontSize = 14, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(220, 229, 244)), BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center }; PasswordBox.Password = password ?? "";
            panel.Children.Add(PasswordBox);
            // The label is given a Name so SetRegisterMode can find it again, since no field keeps
            // a reference to it. The label and ConfirmPasswordBox both start collapsed, which
            // matches sign-in mode.
            TextBlock confirmLabel = Label(Localization.T("确认密码", "Confirm password")); confirmLabel.Name = "ConfirmLabel"; confirmLabel.Visibility = Visibility.Collapsed;
            ConfirmPasswordBox = new PasswordBox { Height = 42, FontSize = 14, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(220, 229, 244)), BorderThickness = new Thickness(1), Padding = new Thickness(12, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            panel.Children.Add(confirmLabel); panel.Children.Add(ConfirmPasswordBox);
            RememberBox = new CheckBox { Content = Localization.T("记住密码", "Remember password"), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(78, 94, 123)), Margin = new Thickness(2, 12, 0, 0) };
            // RememberBox starts ticked exactly when a non-empty password was supplied.
            RememberBox.IsChecked = !string.IsNullOrEmpty(password);
            panel.Children.Add(RememberBox);
            LoginButton = NativeTheme.PrimaryButton("check", Localization.T("登 录", "Sign in"), 200, 46); LoginButton.Margin = new Thickness(0, 16, 0, 0); LoginButton.HorizontalAlignment = HorizontalAlignment.Center; LoginButton.Click += (a, b) => DoClick(); panel.Children.Add(LoginButton);
            ModeButton = NativeTheme.SecondaryButton("settings", Localization.T("没有账号？注册", "Need an account? Register"), 200, 32);
            ModeButton.HorizontalAlignment = HorizontalAlignment.Center;
            ModeButton.Margin = new Thickness(0, 8, 0, 0);
            ModeButton.Click += (a, b) => SetRegisterMode(!RegisterMode);
            panel.Children.Add(ModeButton);
            StatusText = new TextBlock { FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 154)) }; panel.Children.Add(StatusText);
            outerGrid.Children.Add(panel);
            Content = outerGrid;
        }
        /// <summary>
        /// Sends the button click or Enter to the event that matches the current mode. If nothing
        /// is subscribed, nothing happens.
        /// </summary>
        private void DoClick() { if (RegisterMode) { if (RegisterRequested != null) RegisterRequested(); } else { if (LoginRequested != null) LoginRequested(); } }
        /// <summary>
        /// Reconfigures the same controls for either mode instead of swapping forms. The
        /// confirmation fields show only when registering, RememberBox hides, and the title and
        /// buttons are relabelled. Both password boxes and the status line are cleared, so a typed
        /// password never carries over between modes.
        /// </summary>
        public void SetRegisterMode(bool register)
        {
            RegisterMode = register;
            Title = Localization.T(register ? "声屿 · 注册" : "声屿 · 登录", register ? "Shengyu · Register" : "Shengyu · Sign in");
            ConfirmPasswordBox.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            // The search starts at Content, the outer Grid, and walks the logical tree by name. A
            // null result leaves the label unchanged.
            FrameworkElement confirmLabel = LogicalTreeHelper.FindLogicalNode(Content as DependencyObject, "ConfirmLabel") as FrameworkElement;
            if (confirmLabel != null) confirmLabel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            RememberBox.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
            LoginButton.Content = Localization.T(register ? "提交注册" : "登 录", register ? "Submit registration" : "Sign in");
            ModeButton.Content = Localization.T(register ? "已有账号？返回登录" : "没有账号？注册", register ? "Have an account? Sign in" : "Need an account? Register");
            PasswordBox.Password = ""; ConfirmPasswordBox.Password = ""; SetStatus("", false);
        }
        /// <summary>
        /// Returns to sign-in mode first, which clears the passwords and status, then empties the
        /// account and shows the pending-approval notice. The order matters because calling
        /// SetRegisterMode afterwards would wipe this status.
        /// </summary>
        public void ShowRegistrationSubmitted()
        {
            SetRegisterMode(false); UserBox.Text = ""; SetStatus(Localization.T("注册已提交，请等待管理员审核后再登录。", "Registration submitted. Wait for administrator approval, then sign in."), false);
        }
        private static TextBlock Label(string text) { return new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(78, 94, 123)), Margin = new Thickness(2, 10, 0, 5) }; }
        /// <summary>
        /// Disables every input and button while work runs except CloseButton, which stays enabled
        /// so the window can still be dismissed. ServerBox is re-enabled only when ServerEditable
        /// is true.
        /// </summary>
        public void SetBusy(bool busy) { ServerBox.IsEnabled = ServerEditable && !busy; UserBox.IsEnabled = !busy; PasswordBox.IsEnabled = !busy; ConfirmPasswordBox.IsEnabled = !busy; RememberBox.IsEnabled = !busy; LoginButton.IsEnabled = !busy; LanguageButton.IsEnabled = !busy; ModeButton.IsEnabled = !busy; CloseButton.IsEnabled = true; }
        /// <summary>
        /// An error uses a red foreground; otherwise the neutral grey from construction is used. An
        /// empty message clears the line.
        /// </summary>
        public void SetStatus(string message, bool error) { StatusText.Text = message; StatusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(211, 85, 105) : Color.FromRgb(113, 128, 154)); }
    }
    /// <summary>
    /// Fixed-size progress window that opens with an indeterminate bar. The caller drives it
    /// through TitleText, FileText, PercentText and Bar, and the close button is labelled as
    /// cancelling setup.
    /// </summary>
    public sealed class SetupView : Window
    {
        public TextBlock TitleText, FileText, PercentText; public System.Windows.Controls.ProgressBar Bar; public Button CloseButton;
        public SetupView()
        {
            Title = Localization.T("声屿 · 组件准备", "Shengyu · Component setup");
            Width = 500; Height = 266; MinWidth = Width; MaxWidth = Width; MinHeight = Height; MaxHeight = Height; ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; FontFamily = new FontFamily("Microsoft YaHei UI");
            Border outer = new Border { CornerRadius = new CornerRadius(14), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(168, 194, 229)), BorderThickness = new Thickness(1) }; outer.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.26, Color = Color.FromRgb(31, 51, 84) };
            Grid outerGrid = new Grid(); outerGrid.Children.Add(outer);
            CloseButton = NativeTheme.IconButton("close", Localization.T("取消并关闭", "Cancel and close")); CloseButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; CloseButton.VerticalAlignment = System.Windows.VerticalAlignment.Top; CloseButton.Margin = new Thickness(0, 14, 14, 0); CloseButton.Click += (a, b) => Close(); outerGrid.Children.Add(CloseButton);
            StackPanel panel = new StackPanel { Margin = new Thickness(30, 28, 30, 24) };
            TitleText = new TextBlock { Text = Localization.T("正在准备声音组件…", "Preparing voice components…"), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(23, 36, 61)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 50, 0) }; panel.Children.Add(TitleText);
            FileText = new TextBlock { Text = Localization.T("首次使用可能需要一些时间。", "First-time setup may take a little while."), FontSize = 12, Margin = new Thickness(0, 12, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 154)) }; panel.Children.Add(FileText);
            // With the range set to 0–100, the caller can set Bar.Value as a percentage once it
            // clears IsIndeterminate.
            Bar = new System.Windows.Controls.ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 16, 0, 4), IsIndeterminate = true }; panel.Children.Add(Bar);
            PercentText = new TextBlock { Text = Localization.T("正在检查组件…", "Checking components…"), FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 154)) }; panel.Children.Add(PercentText);
            panel.Children.Add(new TextBlock { Text = Localization.T("可随时关闭以取消本次准备。", "You can close this window at any time to cancel setup."), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(113, 128, 154)), Margin = new Thickness(0, 20, 0, 0) });
            outerGrid.Children.Add(panel);
            Content = outerGrid;
        }
        /// <summary>
        /// Stops the indeterminate animation and empties the bar. A null or empty message is
        /// replaced by a network hint. Ellipsis trimming is removed so the failure text is no
        /// longer cut short with an ellipsis.
        /// </summary>
        public void ShowFailure(string message) { Bar.IsIndeterminate = false; Bar.Value = 0; TitleText.Text = Localization.T("组件准备失败", "Component setup failed"); FileText.Text = string.IsNullOrEmpty(message) ? Localization.T("请检查网络后重试。", "Check your network and try again.") : message; FileText.TextTrimming = TextTrimming.None; PercentText.Text = Localization.T("关闭此窗口后可重试。", "Close this window to try again."); }
    }

    /// <summary>
    /// Settings live in public fields. Save writes only server, user and dev_local; the password is
    /// stored separately through SavePassword.
    /// </summary>
    public sealed class ServerConfig
    {
        public const string DefaultServer = "https://voice.example";
        /// <summary>
        /// Server starts as DefaultServer, and both Load and Save replace a blank or whitespace
        /// value with it again, so a blank server never reaches callers or the file.
        /// </summary>
        public string Server = DefaultServer, User = "";
        public bool DevLocal;
        private readonly string path;
        private ServerConfig(string path) { this.path = path; }
        /// <summary>
        /// A missing file, or a parse result of null, leaves the defaults in place. Only IO, access
        /// and argument exceptions are caught here, so any other exception propagates to the
        /// caller.
        /// </summary>
        public static ServerConfig Load(string directory)
        {
            // The file name is fixed, so the directory alone decides which config is used. The
            // same path is the base for the .tmp, .previous and .secret files.
            ServerConfig config = new ServerConfig(System.IO.Path.Combine(directory, "服务器.json"));
            // dev_local becomes true only when its string form is exactly "true", which is the
            // text Save writes.
            try { if (File.Exists(config.path)) { Dictionary<string, object> values = Json.ParseObject(File.ReadAllText(config.path, Encoding.UTF8)); if (values != null) { object value; if (values.TryGetValue("server", out value)) config.Server = Convert.ToString(value); if (values.TryGetValue("user", out value)) config.User = Convert.ToString(value); if (values.TryGetValue("dev_local", out value)) config.DevLocal = Convert.ToString(value) == "true"; } } }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
            if (string.IsNullOrWhiteSpace(config.Server)) config.Server = DefaultServer;
            return config;
        }
        public void Save()
        {
            // Writing to a uniquely named temporary file beside the target means the real config
            // is touched only after the new content is completely written.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                Dictionary<string, object> values = new Dictionary<string, object> { { "server", string.IsNullOrWhiteSpace(Server) ? DefaultServer : Server }, { "user", User ?? "" }, { "dev_local", DevLocal ? "true" : "false" } };
                File.WriteAllText(temporaryPath, Json.Serialize(values), new UTF8Encoding(false));
                // File.Replace swaps in the new file and keeps the old one as .previous. On the
                // first save there is nothing to replace, so the temporary file is moved into
                // place instead. Keeping the temporary file beside path puts it on the same
                // volume, which both operations need.
                if (File.Exists(path)) File.Replace(temporaryPath, path, path + ".previous", true); else File.Move(temporaryPath, path);
            }
            finally { try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (IOException) { } }
        }
        /// <summary>
        /// The password file sits beside the config, with the config's name plus a .secret suffix.
        /// </summary>
        private string SecretPath { get { return path + ".secret"; } }
        /// <summary>
        /// Returns an empty string when no file exists or when reading or decryption throws, for
        /// example for data protected under another Windows account. The entropy bytes must match
        /// those used in SavePassword, or Unprotect fails.
        /// </summary>
        public string LoadSavedPassword() { try { if (!File.Exists(SecretPath)) return ""; byte[] encrypted = File.ReadAllBytes(SecretPath); byte[] clear = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes("VoiceChangerLogin"), DataProtectionScope.CurrentUser); return Encoding.UTF8.GetString(clear); } catch (Exception) { return ""; } }
        /// <summary>
        /// A null or empty password deletes any stored file instead of saving. Every exception is
        /// swallowed, so the caller is never told when a save or delete fails.
        /// </summary>
        public void SavePassword(string password) { try { if (string.IsNullOrEmpty(password)) { if (File.Exists(SecretPath)) File.Delete(SecretPath); return; } byte[] clear = Encoding.UTF8.GetBytes(password); byte[] encrypted = ProtectedData.Protect(clear, Encoding.UTF8.GetBytes("VoiceChangerLogin"), DataProtectionScope.CurrentUser); File.WriteAllBytes(SecretPath, encrypted); } catch (Exception) { } }
    }
}
