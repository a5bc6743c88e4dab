/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace CustomSkulls
{
    internal static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "com.yourname.pluginname";
        public const string PLUGIN_NAME = "My first plugin";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
