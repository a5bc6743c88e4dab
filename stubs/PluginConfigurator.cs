// Stand-in for PluginConfigurator, the in-game config menu library: a small working replacement.
// Each configurator keeps its field values in the file <folder>/<guid>.config, one key=value a line,
// gives saved values back on the next start, and lets the host change a field as the menu would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PluginConfig.API.Fields;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        // Stand-in only: where the values are kept, by default a folder "config" beside the program.
        public static string folder = Path.Combine(AppContext.BaseDirectory, "config");

        // Stand-in only: every configurator made, as the menu lists them.
        public static readonly List<PluginConfigurator> all = new List<PluginConfigurator>();

        private readonly Dictionary<string, string> values;

        private PluginConfigurator(string guid)
        {
            this.guid = guid;
            rootPanel = new ConfigPanel { rootConfig = this };
            values = File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                      .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim())
                : new Dictionary<string, string>();
        }

        public string guid { get; }
        public ConfigPanel rootPanel { get; }
        public string iconPath { get; private set; }

        private string FilePath => Path.Combine(folder, guid + ".config");

        public static PluginConfigurator Create(string displayName, string guid)
        {
            PluginConfigurator config = new PluginConfigurator(guid);
            all.Add(config);
            return config;
        }

        public void SetIconWithURL(string url) => iconPath = url;

        internal string Saved(string key) => values.GetValueOrDefault(key);

        internal void Save(string key, string value)
        {
            values[key] = value;
            Directory.CreateDirectory(folder);
            File.WriteAllLines(FilePath, values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public class ConfigPanel
    {
        public PluginConfigurator rootConfig { get; internal set; }

        // Stand-in only: the fields and decorators, in the menu's order.
        public List<ConfigField> fields { get; } = new List<ConfigField>();
    }
}

namespace PluginConfig.API.Fields
{
    public abstract class ConfigField
    {
        protected ConfigField(ConfigPanel parentPanel, string guid)
        {
            this.parentPanel = parentPanel;
            this.guid = guid;
            parentPanel.fields.Add(this);
        }

        public ConfigPanel parentPanel { get; }
        public string guid { get; }
    }

    public class ValueChangeEvent<T>
    {
        public T value;
    }

    // Stand-in only: what BoolField and EnumField share.
    public abstract class ValueField<T, TEvent> : ConfigField where TEvent : ValueChangeEvent<T>, new()
    {
        protected ValueField(ConfigPanel parentPanel, string guid, T value)
            : base(parentPanel, guid)
        {
            this.value = value;
        }

        public event Action<TEvent> onValueChange;

        public T value { get; private set; }

        // Stand-in only: the player sets the field in the menu; it is saved, then the handlers hear.
        public void ChangeInMenu(T newValue)
        {
            value = newValue;
            parentPanel.rootConfig.Save(guid, newValue.ToString());
            onValueChange?.Invoke(new TEvent { value = newValue });
        }
    }

    public class BoolField : ValueField<bool, BoolField.BoolValueChangeEvent>
    {
        public class BoolValueChangeEvent : ValueChangeEvent<bool>
        {
        }

        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue)
            : base(parentPanel, guid, bool.TryParse(parentPanel.rootConfig.Saved(guid), out bool saved) ? saved : defaultValue)
        {
        }
    }

    public class EnumField<T> : ValueField<T, EnumField<T>.EnumValueChangeEvent> where T : struct, Enum
    {
        public class EnumValueChangeEvent : ValueChangeEvent<T>
        {
        }

        public EnumField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue)
            : base(parentPanel, guid, Enum.TryParse(parentPanel.rootConfig.Saved(guid), out T saved) ? saved : defaultValue)
        {
        }
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader : ConfigField
    {
        public ConfigHeader(ConfigPanel parentPanel, string text, int textSize)
            : base(parentPanel, null)
        {
        }
    }
}
