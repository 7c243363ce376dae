/*
 * Stores the launcher's choices for one demo as named values under a per-user registry key, and
 * reads them back. Every field of LauncherSettings is nullable. SaveSettings writes each non-null
 * field and deletes the value of each null one, so a later LoadSettings returns exactly the fields
 * last saved. Booleans and sizes are kept as integers, and a stored value of another kind loads as
 * null.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The launcher choices of the last launch. A value never saved stays null.
    /// </summary>
    [ComVisible(false)]
    public class LauncherSettings
    {
        public bool? Fullscreen { get; set; }
        public string DisplayName { get; set; }
        public Size? Resolution { get; set; }
        public bool? VSync { get; set; }
        public string AudioStream { get; set; }
        public string Subtitle { get; set; }
    }

    /// <summary>
    /// Keeps LauncherSettings per demo under HKEY_CURRENT_USER\Software\group\title.
    /// </summary>
    [ComVisible(false)]
    public class LauncherSettingsRegistry
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER and set once, so every load and save through one instance
        /// addresses the same key.
        /// </summary>
        private readonly string _keyPath;

        public LauncherSettingsRegistry(string groupName, string demoTitle)
        {
            // For group "A" and title "B" this gives Software\A\B. Neither part is checked, so a
            // backslash in either adds a deeper key level.
            _keyPath = $@"Software\{groupName}\{demoTitle}";
        }

        /// <summary>
        /// Null when nothing was saved for this demo.
        /// </summary>
        public LauncherSettings LoadSettings()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath))
            {
                // OpenSubKey gives null when the key does not exist. A key that exists but holds
                // no values still yields a LauncherSettings, with every field null.
                if (key == null)
                    return null;
                // Width and Height are written as integers, which read back as int; a value of any
                // other kind becomes null. Resolution is set only when both are present.
                int? width = key.GetValue("Width") as int?, height = key.GetValue("Height") as int?;
                return new LauncherSettings
                {
                    Fullscreen = ToBool(key.GetValue("Fullscreen")),
                    DisplayName = key.GetValue("Display") as string,
                    Resolution = width != null && height != null ? new Size(width.Value, height.Value) : (Size?)null,
                    VSync = ToBool(key.GetValue("VSync")),
                    AudioStream = key.GetValue("AudioStream") as string,
                    Subtitle = key.GetValue("Subtitle") as string
                };
            }
        }

        public void SaveSettings(LauncherSettings settings)
        {
            // CreateSubKey opens the key for writing, creating it and its parents when they are
            // missing.
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
            {
                // Booleans are stored as 1 or 0, which ToBool reads back as true or false.
                Set(key, "Fullscreen", settings.Fullscreen == null ? null : (object)(settings.Fullscreen.Value ? 1 : 0));
                Set(key, "Display", settings.DisplayName);
                // The null-conditional gives an int? that boxes to null or to an int. A missing
                // Resolution therefore deletes both values, and a present one stores two integers.
                Set(key, "Width", settings.Resolution?.Width);
                Set(key, "Height", settings.Resolution?.Height);
                Set(key, "VSync", settings.VSync == null ? null : (object)(settings.VSync.Value ? 1 : 0));
                Set(key, "AudioStream", settings.AudioStream);
                Set(key, "Subtitle", settings.Subtitle);
            }
        }

        /// <summary>
        /// Any non-zero integer counts as true; a missing or non-integer value gives null.
        /// </summary>
        private static bool? ToBool(object value) => value is int number ? number != 0 : (bool?)null;

        private static void Set(RegistryKey key, string name, object value)
        {
            // DeleteValue with false does not throw when the value is already absent, so saving
            // null for a field never saved works the same.
            if (value == null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);
        }
    }
}
