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
        protected ConfigField(ConfigPanel parentPanel, string displayName, string guid)
        {
            this.parentPanel = parentPanel;
            this.guid = guid;
            parentPanel.fields.Add(this);
        }

        public ConfigPanel parentPanel { get; }
        public string guid { get; }

        protected string Saved => parentPanel.rootConfig.Saved(guid);

        protected void Save(object value) => parentPanel.rootConfig.Save(guid, value.ToString());
    }

    public class BoolField : ConfigField
    {
        public class BoolValueChangeEvent
        {
            public bool value;
        }

        public delegate void BoolValueChangeEventDelegate(BoolValueChangeEvent data);

        public event BoolValueChangeEventDelegate onValueChange;

        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue)
            : base(parentPanel, displayName, guid)
        {
            value = bool.TryParse(Saved, out bool saved) ? saved : defaultValue;
        }

        public bool value { get; private set; }

        // Stand-in only: the player sets the field in the menu; it is saved, then the handlers hear.
        public void ChangeInMenu(bool newValue)
        {
            value = newValue;
            Save(newValue);
            onValueChange?.Invoke(new BoolValueChangeEvent { value = newValue });
        }
    }

    public class EnumField<T> : ConfigField where T : struct, Enum
    {
        public class EnumValueChangeEvent
        {
            public T value;
        }

        public delegate void EnumValueChangeEventDelegate(EnumValueChangeEvent data);

        public event EnumValueChangeEventDelegate onValueChange;

        public EnumField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue)
            : base(parentPanel, displayName, guid)
        {
            value = Enum.TryParse(Saved, out T saved) ? saved : defaultValue;
        }

        public T value { get; private set; }

        // Stand-in only, as BoolField.ChangeInMenu.
        public void ChangeInMenu(T newValue)
        {
            value = newValue;
            Save(newValue);
            onValueChange?.Invoke(new EnumValueChangeEvent { value = newValue });
        }
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader : ConfigField
    {
        public ConfigHeader(ConfigPanel parentPanel, string text, int textSize)
            : base(parentPanel, text, null)
        {
        }
    }
}
