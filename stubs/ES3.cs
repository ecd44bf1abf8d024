// Stand-in for the save library Easy Save 3 (ES3): each save file, kept in the data folder, holds its
// keys with their values, one "key=value" a line (arrays as comma-separated values).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ES3
{
    private static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    private static Dictionary<string, string> Read(string filePath) =>
        File.Exists(PathOf(filePath))
            ? File.ReadAllLines(PathOf(filePath)).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
            : new Dictionary<string, string>();

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        keys[key] = value is IEnumerable list && !(value is string)
            ? string.Join(",", list.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)))
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllLines(PathOf(filePath), keys.Select(kv => kv.Key + "=" + kv.Value));
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        if (!Read(filePath).TryGetValue(key, out string text)) return defaultValue;
        if (!typeof(T).IsArray) return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        Type e = typeof(T).GetElementType();
        string[] parts = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        Array a = Array.CreateInstance(e, parts.Length);
        for (int i = 0; i < parts.Length; i++) a.SetValue(Convert.ChangeType(parts[i], e, CultureInfo.InvariantCulture), i);
        return (T)(object)a;
    }
}
