// Stand-in for BepInEx's keyboard shortcut setting (the real BepInEx can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers == null ? Array.Empty<KeyCode>() : (KeyCode[])modifiers.Clone();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => Array.AsReadOnly(_modifiers ?? Array.Empty<KeyCode>());

    // True on the frame the main key goes down while every modifier is held.
    public bool IsDown()
    {
        if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
        {
            return false;
        }
        foreach (KeyCode modifier in _modifiers ?? Array.Empty<KeyCode>())
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }
        return true;
    }

    // "LeftControl + F8": modifiers first, then the main key; "" when empty.
    public override string ToString()
    {
        if (MainKey == KeyCode.None)
        {
            return "";
        }
        return string.Join(" + ", Modifiers.Append(MainKey));
    }

    // The reverse of ToString; anything it cannot read gives Empty.
    public static KeyboardShortcut Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Empty;
        }
        string[] parts = text.Split('+');
        var keys = new KeyCode[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!Enum.TryParse(parts[i].Trim(), true, out keys[i]))
            {
                return Empty;
            }
        }
        return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
    }
}
