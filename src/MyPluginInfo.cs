/*
 * Identity constants for the plugin: its GUID, display name and version.
 */
namespace AskaEasyKey;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "EasyKey";
    public const string PLUGIN_NAME = "EasyKey";
    public const string PLUGIN_VERSION = "1.1.0";
}
