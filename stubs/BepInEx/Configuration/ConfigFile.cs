// Stand-in for BepInEx's configuration file (the real BepInEx can't be had here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    // Bound settings, in bind order.
    private readonly List<IBoundSetting> _bound = new List<IBoundSetting>();

    // Values read from the file for settings not bound yet, in file order.
    private readonly List<FileValue> _unbound = new List<FileValue>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        Reload();
        if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    // Binds a setting to the value the file holds for it (or the default when absent or unreadable), then saves.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        section = section.Trim();
        key = key.Trim();

        IBoundSetting existing = _bound.FirstOrDefault(b => b.Section == section && b.Key == key);
        if (existing != null)
        {
            return existing as ConfigEntry<T>
                ?? throw new InvalidOperationException("[" + section + "] " + key + " is already bound with type " + existing.TypeName + ".");
        }

        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, defaultValue);
        ((IBoundSetting)entry).Load(Take(_unbound, section, key));
        _bound.Add(entry);
        Save();
        return entry;
    }

    // Writes every bound setting and every value read from the file that is not bound yet.
    public void Save()
    {
        var text = new StringBuilder();
        text.AppendLine("## Settings file was created by plugin " + Path.GetFileNameWithoutExtension(ConfigFilePath));
        text.AppendLine();

        IEnumerable<string> sections = _bound.Select(b => b.Section).Concat(_unbound.Select(v => v.Section))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.AppendLine("[" + section + "]");
            text.AppendLine();
            foreach (IBoundSetting setting in _bound.Where(b => b.Section == section))
            {
                if (!string.IsNullOrEmpty(setting.Description))
                {
                    foreach (string line in setting.Description.Split('\n'))
                    {
                        text.AppendLine("## " + line.TrimEnd('\r'));
                    }
                }
                text.AppendLine("# Setting type: " + setting.TypeName);
                text.AppendLine("# Default value: " + setting.DefaultText);
                text.AppendLine(setting.Key + " = " + setting.ValueText);
                text.AppendLine();
            }
            foreach (FileValue value in _unbound.Where(v => v.Section == section))
            {
                text.AppendLine(value.Key + " = " + value.Value);
                text.AppendLine();
            }
        }

        string folder = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
        Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    // Reads the file again: bound settings take its values (or their defaults), the rest is kept for later binds.
    public void Reload()
    {
        var read = new List<FileValue>();
        if (File.Exists(ConfigFilePath))
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                var value = new FileValue(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
                read.RemoveAll(v => v.Section == value.Section && v.Key == value.Key);
                read.Add(value);
            }
        }

        foreach (IBoundSetting setting in _bound)
        {
            setting.Load(Take(read, setting.Section, setting.Key));
        }
        _unbound.Clear();
        _unbound.AddRange(read);
    }

    // Removes the value read for this setting from the list and returns its text, or null when there is none.
    private static string Take(List<FileValue> values, string section, string key)
    {
        int index = values.FindIndex(v => v.Section == section && v.Key == key);
        if (index < 0)
        {
            return null;
        }
        string text = values[index].Value;
        values.RemoveAt(index);
        return text;
    }

    private sealed class FileValue
    {
        public FileValue(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        public string Section { get; }

        public string Key { get; }

        public string Value { get; }
    }
}
