// The plug-in's identity, read by Plugin's BepInPlugin attribute and its load log.
namespace TrueTerrorInside
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "TrueTerrorInside";
        public const string PLUGIN_NAME = "TrueTerrorInside";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
