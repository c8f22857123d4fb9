// Stand-in for BepInEx's bound setting (the real BepInEx can't be had here).
namespace BepInEx.Configuration;

public sealed class ConfigEntry<T> : IBoundSetting
{
    private readonly ConfigFile _file;
    private readonly string _section;
    private readonly string _key;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
    {
        _file = file;
        _section = section;
        _key = key;
        DefaultValue = defaultValue;
        Description = description;
        _value = value;
    }

    // Setting it saves the file.
    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            _file.Save();
        }
    }

    public T DefaultValue { get; }

    public string Description { get; }

    string IBoundSetting.Section => _section;

    string IBoundSetting.Key => _key;

    string IBoundSetting.Description => Description;

    string IBoundSetting.TypeName => typeof(T).Name;

    string IBoundSetting.DefaultText => ConfigConverter.ToText(DefaultValue, typeof(T));

    string IBoundSetting.ValueText => ConfigConverter.ToText(_value, typeof(T));

    // Takes the file's text, or the default when it is absent or unreadable; does not save.
    void IBoundSetting.Load(string text)
    {
        _value = text != null && ConfigConverter.TryParse(text, typeof(T), out object parsed) ? (T)parsed : DefaultValue;
    }
}

// What the file needs of a bound setting, whatever its type.
internal interface IBoundSetting
{
    string Section { get; }

    string Key { get; }

    string Description { get; }

    string TypeName { get; }

    string DefaultText { get; }

    string ValueText { get; }

    void Load(string text);
}
