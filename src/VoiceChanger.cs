/*
 * Defines data shapes for voices, audio devices, virtual microphones and user settings, saves
 * settings and the UI language to files, and builds styled WPF controls. SettingsStore.Load reads
 * JSON, drops voice ids that start with "dsp:" and clamps volume and pitch; Save writes to a temp
 * file and then swaps it in. Localization holds one static language, taken from the OS culture or
 * a saved file; T picks between a Chinese and an English string, and SetLanguage saves the choice
 * and raises LanguageChanged. SvgIcons turns embedded SVG resources into frozen images, and
 * NativeTheme uses them with frozen brushes and XAML-parsed templates to style combo boxes, text
 * boxes and buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace VoiceChangerNative
{
    public sealed class VoiceInfo { public string Id { get; set; } public string Name { get; set; } public string Label { get; set; } public string Art { get; set; } public string Mode { get; set; } }
    /// <summary>
    /// ToString falls back from Display to Name to an empty string, so a list that shows this
    /// object never shows null.
    /// </summary>
    public sealed class DeviceInfo { public int Id { get; set; } public string Name { get; set; } public string Display { get; set; } public bool IsVirtualOutput { get; set; } public override string ToString() { return Display ?? Name ?? ""; } }
    /// <summary>
    /// ToString falls back from Description to DefaultName to a fixed Chinese label, so the item
    /// always has display text.
    /// </summary>
    public sealed class VirtualMicrophoneInfo { public string EndpointId { get; set; } public string SavedName { get; set; } public string DefaultName { get; set; } public string ActiveName { get; set; } public string Description { get; set; } public bool PendingRestart { get; set; } public override string ToString() { return Description ?? DefaultName ?? "虚拟麦克风"; } }
    public sealed class UserSettings
    {
        public string SelectedVoice { get; set; }
        public string InputName { get; set; }
        public string OutputName { get; set; }
        public double Volume { get; set; }
        public int Pitch { get; set; }
        public List<string> Favorites { get; set; }
        /// <summary>
        /// Properties missing from the saved JSON keep these constructor values, because the
        /// serializer builds the object with this constructor before it sets properties. Load also
        /// returns a fresh instance with these values whenever it cannot read the file.
        /// </summary>
        public UserSettings() { Volume = 0.7; Pitch = 0; Favorites = new List<string>(); }
    }

    /// <summary>
    /// Keeps all settings in one settings.json file inside the directory passed to the constructor.
    /// </summary>
    public sealed class SettingsStore
    {
        private readonly string path;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public SettingsStore(string directory) { path = Path.Combine(directory, "settings.json"); }
        /// <summary>
        /// Catches IO, access, argument and invalid-operation errors and returns defaults for them,
        /// so callers get a usable object in those cases; other exception types still propagate.
        /// </summary>
        public UserSettings Load()
        {
            try
            {
                if (!File.Exists(path)) return new UserSettings();
                var loaded = json.Deserialize<UserSettings>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                // A file that holds the JSON literal null deserializes to null, which is treated
                // like a missing file.
                if (loaded == null) return new UserSettings();
                if (loaded.Favorites == null) loaded.Favorites = new List<string>();
                // A selected voice with the "dsp:" prefix, in any letter case, is cleared to an
                // empty string rather than restored.
                if (!string.IsNullOrEmpty(loaded.SelectedVoice) && loaded.SelectedVoice.StartsWith("dsp:", StringComparison.OrdinalIgnoreCase))
                    loaded.SelectedVoice = "";
                // Removes favorites with the "dsp:" prefix in any case; null and empty entries do
                // not match the test and stay in the list.
                loaded.Favorites.RemoveAll(delegate(string voice) { return !string.IsNullOrEmpty(voice) && voice.StartsWith("dsp:", StringComparison.OrdinalIgnoreCase); });
                // NaN must be replaced before clamping, because Math.Min and Math.Max return NaN
                // when given NaN, so NaN would pass through the clamp.
                if (double.IsNaN(loaded.Volume) || double.IsInfinity(loaded.Volume)) loaded.Volume = 0.7;
                // Clamps volume to the range 0 to 1; for example 1.4 becomes 1.0 and -0.2 becomes
                // 0.0.
                loaded.Volume = Math.Max(0.0, Math.Min(1.0, loaded.Volume));
                // Clamps pitch to the range -12 to 12; for example 20 becomes 12 and -30 becomes
                // -12.
                loaded.Pitch = Math.Max(-12, Math.Min(12, loaded.Pitch));
                return loaded;
            }
            catch (IOException) { return new UserSettings(); }
            catch (UnauthorizedAccessException) { return new UserSettings(); }
            catch (ArgumentException) { return new UserSettings(); }
            catch (InvalidOperationException) { return new UserSettings(); }
        }
        /// <summary>
        /// Returns false on IO or access errors and true once the new file is in place; other
        /// exception types propagate to the caller.
        /// </summary>
        public bool Save(UserSettings settings)
        {
            // A GUID in the temp name gives each call its own file, so two saves cannot write into
            // the same temp file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes UTF-8 without a byte-order mark; Load reads the file back as UTF-8.
                File.WriteAllText(temp, json.Serialize(settings), new UTF8Encoding(false));
                // File.Replace swaps the new content in and keeps the old file as ".previous";
                // passing true ignores metadata merge errors. Move is used when there is no file
                // yet, because Replace needs an existing target.
                if (File.Exists(path)) File.Replace(temp, path, path + ".previous", true);
                else File.Move(temp, path);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally
            {
                // A successful replace consumes temp; this cleans up failed or interrupted writes.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Holds the UI language as process-wide static state with two values, "zh" and "en", and
    /// mirrors it to a text file.
    /// </summary>
    public static class Localization
    {
        private const string Chinese = "zh";
        private const string English = "en";
        /// <summary>
        /// Stays Chinese until Initialize or SetLanguage runs.
        /// </summary>
        private static string language = Chinese;
        /// <summary>
        /// Stays null until Initialize runs, either directly or through Save.
        /// </summary>
        private static string languagePath;
        public static event Action LanguageChanged;

        /// <summary>
        /// Every other member reads the language through this test, so any value other than "en"
        /// acts as Chinese.
        /// </summary>
        public static bool IsEnglish { get { return string.Equals(language, English, StringComparison.OrdinalIgnoreCase); } }
        public static string CurrentLanguage { get { return IsEnglish ? English : Chinese; } }

        public static void Initialize(string dataDirectory)
        {
            // Starts from the OS UI culture: only a two-letter code of "zh" gives Chinese, and
            // every other culture gives English. A saved file, if one exists, then overrides this.
            language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Chinese ? Chinese : English;
            // A given directory always sets the path; a null or empty one keeps an earlier path,
            // or falls back to .native-data under the application base directory.
            if (!string.IsNullOrEmpty(dataDirectory)) languagePath = Path.Combine(dataDirectory, "ui-language.txt");
            else if (languagePath == null) languagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".native-data", "ui-language.txt");
            try
            {
                if (!File.Exists(languagePath)) return;
                // The text is not trimmed before it is normalized, so a file that holds "en"
                // followed by a newline reads as Chinese.
                language = Normalize(File.ReadAllText(languagePath, System.Text.Encoding.UTF8));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Callers pass both strings at every use, so no lookup table is involved; the English
        /// string is returned only while IsEnglish is true.
        /// </summary>
        public static string T(string chinese, string english) { return IsEnglish ? english : chinese; }

        public static void SetLanguage(string value)
        {
            var next = Normalize(value);
            // Setting the current language again neither writes the file nor raises
            // LanguageChanged.
            if (string.Equals(language, next, StringComparison.Ordinal)) return;
            language = next;
            Save();
            // The handler is copied to a local first, so an unsubscribe between the null test and
            // the call cannot turn the call into a null invoke. The file is saved before handlers
            // run.
            var changed = LanguageChanged;
            if (changed != null) changed();
        }

        public static void ToggleLanguage() { SetLanguage(IsEnglish ? Chinese : English); }

        /// <summary>
        /// A null value, or anything that is not "en" in any case, becomes "zh".
        /// </summary>
        private static string Normalize(string value) { return string.Equals(value, English, StringComparison.OrdinalIgnoreCase) ? English : Chinese; }

        private static void Save()
        {
            // SetLanguage can run before Initialize; this resolves a path first. Initialize also
            // re-reads the file and overwrites language, so the requested language is put back
            // before it is saved.
            if (languagePath == null) { var requested = language; Initialize(null); language = requested; }
            // Uses the same temp-file-and-replace steps as SettingsStore.Save. Failures are
            // swallowed, so the new language still applies in memory even when the file cannot be
            // written.
            var temp = languagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(languagePath));
                File.WriteAllText(temp, language, new UTF8Encoding(false));
                if (File.Exists(languagePath)) File.Replace(temp, languagePath, languagePath + ".previous", true);
                else File.Move(temp, languagePath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } }
        }
    }

    // Only the small XML subset used by this UI is accepted: an svg root with a
    // 24x24 viewBox whose children are path elements.
    public static class SvgIcons
    {
        /// <summary>
        /// Wraps the image from Source in a square Image control. Hit testing is off so clicks
        /// reach the surrounding button, and Tag keeps the icon name.
        /// </summary>
        public static FrameworkElement Create(string name, double size, Brush color)
        {
            return new System.Windows.Controls.Image
            {
                Source = Source(name, color),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Tag = name,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Loads the embedded resource named "VoiceChangerNative.Icons." plus the name plus ".svg".
        /// Throws on an empty name, a missing resource, a wrong root or viewBox, or a child element
        /// that is not a path.
        /// </summary>
        public static System.Windows.Media.ImageSource Source(string name, Brush color)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("An SVG icon name is required.", "name");
            // A null resolver together with the Prohibit DTD setting means no external entities or
            // DTDs are fetched while the resource is parsed.
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VoiceChangerNative.Icons." + name + ".svg"))
            {
                if (stream == null) throw new InvalidOperationException("Missing SVG icon: " + name);
                using (var reader = System.Xml.XmlReader.Create(stream, settings)) document.Load(reader);
            }
            var svg = document.DocumentElement;
            // The viewBox is compared as an exact string, so a value such as "0 0 24 24" with an
            // extra space, or "0,0,24,24", is rejected.
            if (svg == null || svg.LocalName != "svg" || svg.GetAttribute("viewBox") != "0 0 24 24")
                throw new System.IO.InvalidDataException("Unsupported SVG viewBox: " + name);
            var group = new DrawingGroup();
            // A zero-alpha region-wide matte preserves each SVG path opacity while
            // centering the content even when the source path bounds are asymmetric.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
            // Skips nodes that are not elements, such as comments and whitespace text, so only
            // path elements reach the drawing code.
            foreach (System.Xml.XmlNode node in svg.ChildNodes)
            {
                var element = node as System.Xml.XmlElement;
                if (element == null) continue;
                if (element.LocalName != "path") throw new System.IO.InvalidDataException("Unsupported SVG element: " + name);
                // Any fill or stroke value other than "none" is drawn with the color argument
                // rather than the color written in the SVG, which lets one icon be tinted per use.
                var fill = Attribute(element, svg, "fill", "none");
                var stroke = Attribute(element, svg, "stroke", "currentColor");
                // Invariant culture makes "1.5" parse the same way under locales that use a
                // decimal comma; a value that is not a number throws a FormatException.
                var width = double.Parse(Attribute(element, svg, "stroke-width", "1.8"), System.Globalization.CultureInfo.InvariantCulture);
                var pen = stroke == "none" ? null : new Pen(color, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                group.Children.Add(new GeometryDrawing(fill == "none" ? null : color, pen, Geometry.Parse(element.GetAttribute("d"))));
            }
            // Clips to the 24 by 24 viewBox, so round caps and joins that reach past the edge are
            // cut off as an SVG viewport would cut them.
            group.ClipGeometry = new RectangleGeometry(new Rect(0, 0, 24, 24));
            // Freezing makes the drawing immutable and usable from other threads, and lets WPF
            // skip change tracking for it.
            if (group.CanFreeze) group.Freeze();
            var image = new DrawingImage(group);
            if (image.CanFreeze) image.Freeze();
            return image;
        }

        /// <summary>
        /// Looks on the path first, then on the svg root, then uses the fallback. For example, a
        /// path with no stroke-width under a root that has stroke-width "2" gets "2"; if neither
        /// has it, the result is "1.8".
        /// </summary>
        private static string Attribute(System.Xml.XmlElement path, System.Xml.XmlElement svg, string name, string fallback)
        {
            if (path.HasAttribute(name)) return path.GetAttribute(name);
            return svg.HasAttribute(name) ? svg.GetAttribute(name) : fallback;
        }
    }

    public static class NativeTheme
    {
        public static readonly Brush Blue = Brush("#2B7FFF"), Ink = Brush("#17243D"), Muted = Brush("#71809A");
        public static readonly Brush Line = Brush("#DCE5F2"), Pale = Brush("#EEF5FF");
        private static readonly Brush Surface = Brush("#FFFFFF"), Hover = Brush("#E4F0FF");
        /// <summary>
        /// Returns a grid whose first child is the rounded, shadowed sheet; content that callers
        /// add afterwards draws on top of it.
        /// </summary>
        public static Grid DialogSurface()
        {
            var root = new Grid();
            var sheet = new Border { Background = Surface, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18) };
            sheet.Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 5, Opacity = 0.18, Color = Color.FromRgb(26, 47, 82) };
            root.Children.Add(sheet);
            return root;
        }
        public static Border GroupFrame() { return new Border { Background = Brush("#FBFDFF"), BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14) }; }
        public static Border InfoFrame() { return new Border { Background = Pale, BorderBrush = Brush("#D9E9FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) }; }
        public static TextBlock SectionTitle(string text) { return new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ink }; }
        public static TextBlock Hint(string text, Thickness margin) { return new TextBlock { Text = text, Foreground = Muted, FontSize = 13, LineHeight = 19, TextWrapping = TextWrapping.Wrap, Margin = margin }; }
        /// <summary>
        /// Stores the placeholder and the chevron image in the box's own Resources, which the
        /// parsed template reads through DynamicResource, so each combo box can show its own
        /// placeholder text.
        /// </summary>
        public static void ApplyCombo(ComboBox box, string placeholder)
        {
            box.Padding = new Thickness(13, 0, 10, 0); box.Background = Surface; box.BorderBrush = Line; box.BorderThickness = new Thickness(1);
            box.FocusVisualStyle = null; box.ToolTip = placeholder;
            box.Resources["NativeComboPlaceholder"] = placeholder; box.Resources["NativeThemeChevron"] = SvgIcons.Source("chevron-down", Muted);
            // The item style and the template are parsed again on every call, so each box gets its
            // own instances.
            box.ItemContainerStyle = (Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBoxItem'>" +
              "<Setter Property='Padding' Value='10,8'/><Setter Property='Margin' Value='1'/><Setter Property='Foreground' Value='#17243D'/>" +
              "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'><Border x:Name='itemFrame' Background='Transparent' CornerRadius='8' Padding='{TemplateBinding Padding}'><ContentPresenter Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='itemFrame' Property='Background' Value='#EEF5FF'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='itemFrame' Property='Background' Value='#E4F0FF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='itemFrame' Property='Opacity' Value='.42'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
            "</Style>");
            // The ComboBox control looks up the popup by the name PART_Popup. The placeholder is
            // shown only while SelectedIndex is -1, and the right margin of 39 leaves room for the
            // 14-pixel chevron.
            box.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>" +
              "<Grid><ToggleButton x:Name='toggle' Focusable='False' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}' ClickMode='Press'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border x:Name='edge' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='11'/></ControlTemplate></ToggleButton.Template></ToggleButton>" +
              "<ContentPresenter Margin='13,0,39,0' VerticalAlignment='Center' IsHitTestVisible='False' ClipToBounds='True' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/>" +
              "<TextBlock x:Name='placeholder' Text='{DynamicResource NativeComboPlaceholder}' Foreground='#71809A' Margin='13,0,39,0' VerticalAlignment='Center' TextTrimming='CharacterEllipsis' Visibility='Collapsed' IsHitTestVisible='False'/>" +
              "<Image Source='{DynamicResource NativeThemeChevron}' Width='14' Height='14' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,15,0' IsHitTestVisible='False'/>" +
              "<Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'><Border Background='White' BorderBrush='#DCE5F2' BorderThickness='1' CornerRadius='11' MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='240' Padding='4' SnapsToDevicePixels='True'><Border.Effect><DropShadowEffect BlurRadius='13' ShadowDepth='3' Opacity='.16' Color='#203451'/></Border.Effect><ScrollViewer CanContentScroll='True'><ItemsPresenter/></ScrollViewer></Border></Popup></Grid>" +
              "<ControlTemplate.Triggers><Trigger Property='SelectedIndex' Value='-1'><Setter TargetName='placeholder' Property='Visibility' Value='Visible'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='toggle' Property='Background' Value='#F9FCFF'/></Trigger><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='toggle' Property='BorderBrush' Value='#2B7FFF'/></Trigger><Trigger Property='IsDropDownOpen' Value='True'><Setter TargetName='toggle' Property='BorderBrush' Value='#2B7FFF'/><Setter TargetName='toggle' Property='Background' Value='#F9FCFF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='toggle' Property='Opacity' Value='.42'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }
        public static void ApplyTextBox(TextBox box)
        {
            box.Background = Surface; box.BorderBrush = Line; box.BorderThickness = new Thickness(1); box.Foreground = Ink;
            box.Padding = new Thickness(13, 0, 13, 0); box.VerticalContentAlignment = VerticalAlignment.Center;
            // TextBox hosts its editable text in the element named PART_ContentHost, so that name
            // must stay. The border turns blue only while the box itself has keyboard focus.
            box.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'><Border x:Name='frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='11' Padding='{TemplateBinding Padding}'><ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='frame' Property='BorderBrush' Value='#2B7FFF'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='frame' Property='Opacity' Value='.42'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }
        public static Button IconButton(string icon, string tooltip)
        {
            var button = new Button { Width = 40, Height = 40, Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = tooltip, Padding = new Thickness(0) };
            var image = SvgIcons.Create(icon, 16, Muted); image.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; image.VerticalAlignment = VerticalAlignment.Center;
            button.Content = image;
            // The normal background comes from the button's Background property, which is
            // transparent here; hovering only adds a light border.
            button.Template = ButtonTemplate(10, "{TemplateBinding Background}", "Transparent", "#E8EEF7");
            return button;
        }
        public static Button SecondaryButton(string icon, string label, double width, double height)
        {
            var button = new Button { Width = width, Height = height, Background = Pale, BorderBrush = Brush("#D7E7FF"), BorderThickness = new Thickness(1), Foreground = Blue, FontSize = 14, FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 0, 11, 0) };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var image = SvgIcons.Create(icon, 16, Blue); image.Margin = new Thickness(0, 0, 7, 0);
            panel.Children.Add(image); panel.Children.Add(new TextBlock { Text = label, Foreground = Blue, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // The hover colors are passed in as hex strings, separate from the brushes set on the
            // button's properties.
            button.Content = panel; button.Template = ButtonTemplate(11, "{TemplateBinding Background}", "#E4F0FF", "#CFE1FD");
            return button;
        }
        public static Button PrimaryButton(string icon, string label, double width, double height)
        {
            var button = new Button { Width = width, Height = height, Background = Blue, BorderBrush = Blue, BorderThickness = new Thickness(1), Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, Padding = new Thickness(14, 0, 14, 0) };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var image = SvgIcons.Create(icon, 17, Brushes.White); image.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(image); panel.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // Primary buttons use the same darker blue for hover background and border, so the
            // frame keeps one solid color while the pointer is over it.
            button.Content = panel; button.Template = ButtonTemplate(12, "{TemplateBinding Background}", "#1D6FE8", "#1D6FE8");
            return button;
        }
        /// <summary>
        /// The arguments are pasted into the XAML as raw text, so each must be a valid attribute
        /// value such as a hex color or a markup extension; for example, radius 11 becomes
        /// CornerRadius='11'. When a button is both pressed and disabled, the later IsEnabled
        /// trigger sets the opacity to .42.
        /// </summary>
        private static ControlTemplate ButtonTemplate(int radius, string normalBackground, string hoverBackground, string hoverBorder)
        {
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
              "<Border x:Name='frame' Background='" + normalBackground + "' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='" + radius + "'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/></Border>" +
              "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='frame' Property='Background' Value='" + hoverBackground + "'/><Setter TargetName='frame' Property='BorderBrush' Value='" + hoverBorder + "'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='frame' Property='Opacity' Value='.82'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='frame' Property='Opacity' Value='.42'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }
        /// <summary>
        /// Parses a hex string into a frozen SolidColorBrush that can be shared across controls and
        /// threads.
        /// </summary>
        private static Brush Brush(string hex) { var value = (Color)ColorConverter.ConvertFromString(hex); var brush = new SolidColorBrush(value); brush.Freeze(); return brush; }
    }
}
