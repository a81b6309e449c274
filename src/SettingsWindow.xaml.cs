/*
 * Edits an existing settings.cfg in the given client folder through the window's combo boxes,
 * check boxes and sliders. LoadSettings pulls key=value text with a regex and maps known strings
 * to control states, falling back to defaults. BtnSave_Click maps the control states back to
 * strings and rewrites only the keys already present, then closes the window. The index order in
 * the loading chains and the saving switches must match. If the file is absent, nothing is loaded,
 * and saving closes the window without writing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace NeoLauncher;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set once in the constructor; both loading and saving read and write this one file.
    /// </summary>
    private readonly string _cfgPath;

    public SettingsWindow(string clientDir)
    {
        InitializeComponent();
        _cfgPath = Path.Combine(clientDir, "settings.cfg");
        // Must run after InitializeComponent, because it sets the named controls.
        LoadSettings();
    }

    private void LoadSettings()
    {
        // Without a file, the controls keep their XAML states.
        if (!File.Exists(_cfgPath)) return;

        string content = File.ReadAllText(_cfgPath);

        // Parse Resolution
        string width = GetValue(content, "width", "1920");
        string height = GetValue(content, "height", "1080");

        // Only width picks the index, and any width not listed, such as 3840, selects index 0.
        if (width == "1600") CmbResolution.SelectedIndex = 1;
        else if (width == "1366") CmbResolution.SelectedIndex = 2;
        else if (width == "1280") CmbResolution.SelectedIndex = 3;
        else if (width == "2560") CmbResolution.SelectedIndex = 4;
        else CmbResolution.SelectedIndex = 0; // Default 1920x1080

        // Parse Window Mode
        string mode = GetValue(content, "mode", "1");
        // Any mode other than "0", including a missing key, selects index 1.
        CmbWindowMode.SelectedIndex = mode == "0" ? 0 : 1;

        // Parse UI Scale
        string scale = GetValue(content, "ui_scale", "1.0");
        // The scale is compared as an exact string, so "1.00" or "0.850" falls to index 0.
        if (scale == "0.85") CmbUiScale.SelectedIndex = 1;
        else if (scale == "1.15") CmbUiScale.SelectedIndex = 2;
        else if (scale == "1.25") CmbUiScale.SelectedIndex = 3;
        else CmbUiScale.SelectedIndex = 0;

        // Parse Checkboxes
        ChkShadows.IsChecked = GetValue(content, "shadows", "true").ToLower() == "true";
        // The value is lowercased first, so "True" checks the box, and any other value unchecks
        // it.
        ChkBloom.IsChecked = GetValue(content, "bloom", "true").ToLower() == "true";
        ChkClouds.IsChecked = GetValue(content, "clouds", "true").ToLower() == "true";
        ChkVsync.IsChecked = GetValue(content, "vsync", "true").ToLower() == "true";

        // Parse Volumes
        if (double.TryParse(GetValue(content, "master", "0.5"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double m)) SldMaster.Value = m;
        // Invariant culture keeps "0.5" readable on locales using a decimal comma. A value that
        // fails to parse leaves the slider as it was.
        if (double.TryParse(GetValue(content, "sfx", "0.8"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s)) SldSfx.Value = s;
        if (double.TryParse(GetValue(content, "music", "0.3"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mus)) SldMusic.Value = mus;
    }

    private string GetValue(string text, string key, string fallback)
    {
        // Takes the first occurrence of the key, optional spaces, '=' and the rest of that line.
        // For example, master = "0.5" yields 0.5 after trimming spaces and then quotes.
        var match = Regex.Match(text, key + @"\s*=\s*([^\r\n]+)");
        if (!match.Success) return fallback;
        return match.Groups[1].Value.Trim().Trim('"');
    }

    private void SetValue(ref string text, string key, string val)
    {
        // Rewrites every occurrence as key=val, dropping the original spacing and quotes. A key
        // absent from the text is not added, so that setting stays unsaved.
        if (Regex.IsMatch(text, key + @"\s*=.*"))
        {
            text = Regex.Replace(text, key + @"\s*=.*", key + "=" + val);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(_cfgPath))
            {
                string content = File.ReadAllText(_cfgPath);

                // Resolution
                string w = "1920", h = "1080";
                // The cases mirror LoadSettings. Index 0, or no selection (-1), keeps 1920x1080.
                switch (CmbResolution.SelectedIndex)
                {
                    case 1: w = "1600"; h = "900"; break;
                    case 2: w = "1366"; h = "768"; break;
                    case 3: w = "1280"; h = "720"; break;
                    case 4: w = "2560"; h = "1440"; break;
                }
                SetValue(ref content, "width", w);
                SetValue(ref content, "height", h);

                // Mode
                SetValue(ref content, "mode", CmbWindowMode.SelectedIndex == 0 ? "0" : "1");

                // UI Scale
                string scale = "1.0";
                switch (CmbUiScale.SelectedIndex)
                {
                    case 1: scale = "0.85"; break;
                    case 2: scale = "1.15"; break;
                    case 3: scale = "1.25"; break;
                }
                SetValue(ref content, "ui_scale", scale);

                // Toggles
                SetValue(ref content, "shadows", ChkShadows.IsChecked == true ? "true" : "false");
                SetValue(ref content, "bloom", ChkBloom.IsChecked == true ? "true" : "false");
                SetValue(ref content, "clouds", ChkClouds.IsChecked == true ? "true" : "false");
                SetValue(ref content, "vsync", ChkVsync.IsChecked == true ? "true" : "false");

                // Volumes
                SetValue(ref content, "master", SldMaster.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                // Volumes are written with two decimals in invariant culture, for example 0.8
                // becomes "0.80", which LoadSettings parses back numerically.
                SetValue(ref content, "sfx", SldSfx.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                SetValue(ref content, "music", SldMusic.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

                // The file is written once, after all replacements, so a failure before this line
                // leaves it untouched.
                File.WriteAllText(_cfgPath, content);
            }
            this.Close();
        }
        catch (Exception ex)
        {
            // The window stays open on failure, so the user can retry.
            MessageBox.Show("Gagal menyimpan: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
