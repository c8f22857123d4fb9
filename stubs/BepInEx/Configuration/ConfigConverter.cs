// Stand-in for BepInEx's setting value converters (the real BepInEx can't be had here).
using System;
using System.Globalization;

namespace BepInEx.Configuration;

// Turns setting values into file text and back.
internal static class ConfigConverter
{
    public static string ToText(object value, Type type)
    {
        if (type == typeof(bool))
        {
            return (bool)value ? "true" : "false";
        }
        if (type == typeof(int))
        {
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        }
        if (type == typeof(float))
        {
            return ((float)value).ToString(CultureInfo.InvariantCulture);
        }
        return value?.ToString() ?? "";
    }

    public static bool TryParse(string text, Type type, out object value)
    {
        text = text.Trim();
        value = null;
        if (type == typeof(string))
        {
            value = text;
            return true;
        }
        if (type == typeof(bool))
        {
            bool ok = bool.TryParse(text, out bool b);
            value = b;
            return ok;
        }
        if (type == typeof(int))
        {
            bool ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
            value = i;
            return ok;
        }
        if (type == typeof(float))
        {
            bool ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
            value = f;
            return ok;
        }
        if (type.IsEnum)
        {
            return Enum.TryParse(type, text, true, out value);
        }
        if (type == typeof(KeyboardShortcut))
        {
            // Blank text is the empty shortcut; other text that reads as empty was not understood.
            KeyboardShortcut shortcut = KeyboardShortcut.Parse(text);
            value = shortcut;
            return text.Length == 0 || shortcut.MainKey != UnityEngine.KeyCode.None;
        }
        // Types not handled above fail to parse here, and ToText writes them with ToString, while
        // BepInEx's own converter also supports types such as double and long.
        return false;
    }
}
