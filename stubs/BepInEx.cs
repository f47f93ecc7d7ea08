// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, BaseUnityPlugin with its
// Config and Logger, config entries that raise SettingChanged, keyboard shortcuts and a log that
// keeps its lines. Settings live in memory; nothing is written to a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    public ConfigFile Config { get; } = new ConfigFile();
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
      Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
  }
}

namespace BepInEx.Configuration
{
  public sealed class ConfigFile
  {
    private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

    /// <summary>For the host: the entry bound under section and key, or null.</summary>
    public ConfigEntryBase this[string section, string key] =>
      _entries.TryGetValue(section + "/" + key, out var e) ? e : null;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
      if (!_entries.TryGetValue(section + "/" + key, out var e))
        _entries[section + "/" + key] = e = new ConfigEntry<T>(defaultValue, description);
      return (ConfigEntry<T>)e;
    }
  }

  public abstract class ConfigEntryBase
  {
    public ConfigDescription Description { get; protected set; }
    public abstract object BoxedValue { get; set; }

    /// <summary>Sets the value from its text, as the .cfg file would give it.</summary>
    public void SetSerializedValue(string text)
    {
      Type t = BoxedValue.GetType();
      BoxedValue = t == typeof(KeyboardShortcut) ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
        : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
    }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    private T _value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(T defaultValue, ConfigDescription description)
    {
      Description = description;
      _value = defaultValue;
    }

    public T Value
    {
      get { return _value; }
      set
      {
        AcceptableValueBase range = Description.AcceptableValues;
        if (range != null && !range.IsValid(value)) value = (T)range.Clamp(value, _value);
        if (Equals(value, _value)) return;
        _value = value;
        SettingChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
  }

  public sealed class ConfigDescription
  {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    /// <summary>
    /// The tags are dropped here, while BepInEx keeps them in the description's Tags.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
      Description = description;
      AcceptableValues = acceptableValues;
    }
  }

  public abstract class AcceptableValueBase
  {
    public abstract bool IsValid(object value);
    /// <summary>The value to keep instead of one that isn't valid.</summary>
    public abstract object Clamp(object value, object current);
  }

  public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    private readonly T _min, _max;
    public AcceptableValueRange(T min, T max) { _min = min; _max = max; }
    public override bool IsValid(object value) => _min.CompareTo(value) <= 0 && _max.CompareTo(value) >= 0;
    public override object Clamp(object value, object current) => _min.CompareTo(value) > 0 ? _min : _max;
  }

  public sealed class AcceptableValueList<T> : AcceptableValueBase
  {
    private readonly T[] _values;
    public AcceptableValueList(params T[] values) { _values = values; }
    public override bool IsValid(object value) => _values.Contains((T)value);
    /// <summary>
    /// A value not in the list leaves the current one in place here, whereas BepInEx replaces it
    /// with the list's first value.
    /// </summary>
    public override object Clamp(object value, object current) => current;
  }

  public struct KeyboardShortcut
  {
    public KeyCode MainKey { get; }
    public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
    public bool IsDown() => Input.GetKeyDown(MainKey);
    public override string ToString() => MainKey.ToString();
  }
}

namespace BepInEx.Logging
{
  public sealed class ManualLogSource
  {
    private readonly string _name;
    /// <summary>Every line logged, for the host.</summary>
    public readonly List<string> Lines = new List<string>();

    public ManualLogSource(string name) { _name = name; }

    private void Log(string level, object data)
    {
      string line = $"[{level,-7}:{_name}] {data}";
      Lines.Add(line);
      System.Console.Error.WriteLine(line);
    }

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
  }
}
