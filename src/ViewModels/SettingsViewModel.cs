/*
 * Lets the user pick a base theme (Auto, Light or Dark) and an accent colour, applies the choice
 * at once by recolouring brush resources, and saves both tags to a small JSON file under roaming
 * AppData. The constructor loads the saved tags, marks the matching accent as selected and applies
 * both. Each later setter change reapplies and saves. Auto is resolved from the Windows
 * AppsUseLightTheme registry value. Brushes are located by key through merged dictionaries and
 * recoloured in place when they are not frozen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// Entry for the base theme picker. Tag is the value stored in SelectedBaseTheme and written to
    /// the settings file.
    /// </summary>
    public class ThemeOption
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IconKind { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Raises change notification for IsSelected so the accent swatches can show which one is
    /// chosen.
    /// </summary>
    public class AccentOption : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string ColorHex { get; set; }
        public string Tag { get; set; }
        private bool _isSelected;
        /// <summary>
        /// Notifies only on an actual change, so SyncAccentSelection does not raise events for
        /// options that keep their state.
        /// </summary>
        public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsSelected")); } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    public class SettingsViewModel : ViewModelBase
    {
        // ── Persistence ──────────────────────────────────────────────────
        private static readonly string SettingsPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MboxToPDF", "settings.json");

        // ── Accent colour palettes (Primary, Dark, Light, ExtraLight) ───
        private static readonly Dictionary<string, string[]> AccentPalette =
            new Dictionary<string, string[]>
            {
                { "Blue",       new[] { "#2563EB", "#1D4ED8", "#DBEAFE", "#EEF2FF" } },
                { "Teal",       new[] { "#14B8A6", "#0D9488", "#CCFBF1", "#F0FDFA" } },
                { "Purple",     new[] { "#8B5CF6", "#7C3AED", "#EDE9FE", "#F5F3FF" } },
                { "Green",      new[] { "#22C55E", "#16A34A", "#DCFCE7", "#F0FDF4" } },
                { "DeepOrange", new[] { "#F97316", "#EA580C", "#FFEDD5", "#FFF7ED" } },
                { "Pink",       new[] { "#EC4899", "#DB2777", "#FCE7F3", "#FDF2F8" } },
                { "Indigo",     new[] { "#6366F1", "#4F46E5", "#E0E7FF", "#EEF2FF" } },
                { "Red",        new[] { "#EF4444", "#DC2626", "#FEE2E2", "#FFF1F2" } }
            };

        public List<ThemeOption> BaseThemes { get; } = new List<ThemeOption>
        {
            new ThemeOption { Name = "Auto",  Tag = "Auto",  Description = "Follows your Windows light / dark mode setting", IconKind = "Monitor" },
            new ThemeOption { Name = "Light", Tag = "Light", Description = "Always use light background",                   IconKind = "WeatherSunny" },
            new ThemeOption { Name = "Dark",  Tag = "Dark",  Description = "Always use dark background",                    IconKind = "WeatherNight" }
        };

        /// <summary>
        /// Each ColorHex equals the first palette entry for its Tag, so the swatch shows the
        /// primary accent colour.
        /// </summary>
        public List<AccentOption> AccentColors { get; } = new List<AccentOption>
        {
            new AccentOption { Name = "Blue",       ColorHex = "#2563EB", Tag = "Blue" },
            new AccentOption { Name = "Teal",       ColorHex = "#14B8A6", Tag = "Teal" },
            new AccentOption { Name = "Purple",     ColorHex = "#8B5CF6", Tag = "Purple" },
            new AccentOption { Name = "Green",      ColorHex = "#22C55E", Tag = "Green" },
            new AccentOption { Name = "Orange",     ColorHex = "#F97316", Tag = "DeepOrange" },
            new AccentOption { Name = "Pink",       ColorHex = "#EC4899", Tag = "Pink" },
            new AccentOption { Name = "Indigo",     ColorHex = "#6366F1", Tag = "Indigo" },
            new AccentOption { Name = "Red",        ColorHex = "#EF4444", Tag = "Red" }
        };

        /// <summary>
        /// Defaults used when there is no settings file or it holds unrecognised values.
        /// </summary>
        private string _selectedBaseTheme = "Auto";
        private string _selectedAccent = "Blue";
        public string SelectedBaseTheme
        {
            get => _selectedBaseTheme;
            set
            {
                // The early return skips reapplying and rewriting the file when the same theme is
                // chosen again.
                if (_selectedBaseTheme == value) return;
                SetProperty(ref _selectedBaseTheme, value);
                ApplyThemeLive(value);
                Save();
            }
        }

        public string SelectedAccent
        {
            get => _selectedAccent;
            set
            {
                if (_selectedAccent == value) return;
                SetProperty(ref _selectedAccent, value);
                // Selection flags are updated before the colours change, so the swatch state
                // matches the applied accent.
                SyncAccentSelection();
                ApplyAccentLive(value);
                Save();
            }
        }

        public RelayCommand ApplyCommand { get; }

        public SettingsViewModel()
        {
            // Load writes the backing fields directly, bypassing the setters, so nothing is saved
            // during construction. The two apply calls below do the work the setters would
            // otherwise do.
            Load();
            SyncAccentSelection();
            ApplyCommand = new RelayCommand(ApplyNow);

            ApplyThemeLive(_selectedBaseTheme);
            ApplyAccentLive(_selectedAccent);
        }

        /// <summary>
        /// Reapplies the stored choices without changing them. For Auto, this picks up a Windows
        /// light/dark change made since the last apply.
        /// </summary>
        public void ApplyNow()
        {
            ApplyThemeLive(_selectedBaseTheme);
            ApplyAccentLive(_selectedAccent);
            Save();
        }

        private void SyncAccentSelection()
        {
            foreach (var a in AccentColors)
                a.IsSelected = a.Tag == _selectedAccent;
        }

        // ── Live theme application ────────────────────────────────────────
        private static void ApplyThemeLive(string theme)
        {
            // Auto is resolved on each call; for example, Auto with AppsUseLightTheme set to 0
            // selects the dark brushes.
            bool isDark = theme == "Dark" ||
                          (theme == "Auto" && IsSystemInDarkMode());

            // Without an Application nothing is applied. Invoke runs the brush updates
            // synchronously on the UI thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (isDark)
                {
                    SetBrush("ContentBgBrush",      "#1A2332");
                    SetBrush("TopBarBgBrush",       "#0F1A2C");
                    SetBrush("CardBgBrush",         "#1E2D42");
                    SetBrush("TextPrimaryBrush",    "#F8FAFC");
                    SetBrush("TextSecondaryBrush",  "#F8FAFC");
                    SetBrush("TextMutedBrush",      "#F8FAFC");
                    SetBrush("BorderBrush",         "#2D3F5F");
                    SetBrush("DividerBrush",        "#1E2D42");
                    SetBrush("EmailRowHoverBrush",  "#1A3252");
                    SetBrush("EmailRowSelectedBrush","#2563EB");
                }
                else
                {
                    SetBrush("ContentBgBrush",      "#F5F7FA");
                    SetBrush("TopBarBgBrush",       "#FFFFFF");
                    SetBrush("CardBgBrush",         "#FFFFFF");
                    SetBrush("TextPrimaryBrush",    "#0F172A");
                    SetBrush("TextSecondaryBrush",  "#0F172A");
                    SetBrush("TextMutedBrush",      "#0F172A");
                    SetBrush("BorderBrush",         "#E2E8F0");
                    SetBrush("DividerBrush",        "#F1F5F9");
                    SetBrush("EmailRowHoverBrush",  "#EFF6FF");
                    SetBrush("EmailRowSelectedBrush","#2563EB");
                }
            });
        }

        /// <summary>
        /// Updates the brush wherever the key already exists in the resource tree, and otherwise
        /// adds a new brush at the top level. Any exception, such as an unparsable hex string, is
        /// swallowed and leaves that resource unchanged.
        /// </summary>
        private static void SetBrush(string key, string hex)
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                if (!TrySetInTree(Application.Current.Resources, key, color))
                {
                    Application.Current.Resources[key] = new SolidColorBrush(color);
                }
            }
            catch { }
        }

        private static void ApplyAccentLive(string accentTag)
        {
            // An unknown tag leaves the current accent brushes untouched.
            if (!AccentPalette.TryGetValue(accentTag, out var palette)) return;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                SetBrush("PrimaryBlueBrush",        palette[0]);
                SetBrush("PrimaryBlueDarkBrush",    palette[1]);
                SetBrush("PrimaryBlueLightBrush",   palette[2]);
                SetBrush("PrimaryBlueExtraLightBrush", palette[3]);
            });
        }

        /// <summary>
        /// Depth-first search: the dictionary itself first, then each merged dictionary in order,
        /// stopping at the first match. Frozen brushes cannot be modified, so they are replaced
        /// rather than recoloured.
        /// </summary>
        private static bool TrySetInTree(ResourceDictionary dict, string key, Color color)
        {
            if (dict.Contains(key))
            {
                if (dict[key] is SolidColorBrush existing && !existing.IsFrozen)
                    existing.Color = color;
                else
                    dict[key] = new SolidColorBrush(color);
                return true;
            }
            foreach (var merged in dict.MergedDictionaries)
            {
                if (TrySetInTree(merged, key, color))
                    return true;
            }
            return false;
        }

        // ── System dark mode via registry ─────────────────────────────────
        private static bool IsSystemInDarkMode()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    var val = key?.GetValue("AppsUseLightTheme");
                    // A value of 0 means apps use dark mode. A missing key, a non-integer value or
                    // any exception counts as light.
                    return val is int i && i == 0;
                }
            }
            catch { return false; }
        }

        // ── JSON persistence ──────────────────────────────────────────────
        private void Save()
        {
            // The text is built by concatenation in exactly the form Extract searches for, e.g.
            // {"BaseTheme":"Auto","Accent":"Blue"}. Write failures are ignored.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath,
                    "{\"BaseTheme\":\"" + _selectedBaseTheme + "\",\"Accent\":\"" + _selectedAccent + "\"}");
            }
            catch { }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                var json = File.ReadAllText(SettingsPath);
                string bt = Extract(json, "BaseTheme"), ac = Extract(json, "Accent");
                // A value is accepted only if it matches a known Tag, so an unknown value in the
                // file keeps the default.
                if (!string.IsNullOrEmpty(bt) && BaseThemes.Any(t => t.Tag == bt)) _selectedBaseTheme = bt;
                if (!string.IsNullOrEmpty(ac) && AccentColors.Any(a => a.Tag == ac)) _selectedAccent = ac;
            }
            catch { }
        }

        /// <summary>
        /// Finds the ordinal needle "key":" and returns the text up to the next double quote. For
        /// example, the key Accent in {"BaseTheme":"Dark","Accent":"Teal"} gives Teal. A space
        /// after the colon, a missing key or a missing closing quote gives null.
        /// </summary>
        private static string Extract(string json, string key)
        {
            var needle = "\"" + key + "\":\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return null;
            start += needle.Length;
            int end = json.IndexOf('"', start);
            return end >= 0 ? json.Substring(start, end - start) : null;
        }
    }
}
