// Plain stand-in for the BepInEx plugin loader: the plugin attributes and base class, its config file and logger.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string GUID = GUID, Name = Name; }

    public class BepInDependency(string DependencyGUID, string MinimumVersion) : Attribute { }

    public class PluginInfo { public string Location; }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info;
        protected ManualLogSource Logger;
        public ConfigFile Config;
        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>();
            (Info, Logger, Config) = (new PluginInfo { Location = GetType().Assembly.Location }, new ManualLogSource(plugin.Name), new ConfigFile($"BepInEx/config/{plugin.GUID}.cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Value is a plain field here; in BepInEx, setting ConfigEntry.Value clamps the new value and
    /// saves the file, which this stub never does.
    /// </summary>
    public class ConfigEntry<T> { public T Value; }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description = description;
        public AcceptableValueBase AcceptableValues = acceptableValues;
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> values = new();
        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Split('=') is [var key, var value]) values[section + "." + key.Trim()] = value.Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var value = defaultValue;
            if (values.TryGetValue(section + "." + key, out var text)) value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // For a missing key this stub appends one section to the file; BepInEx rewrites
                // the whole file with every bound entry.
                File.AppendAllText(path, $"\n[{section}]\n## {description.Description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n\n");
            }
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
