namespace Television
{
    // What BepInEx's PluginInfoProps package would generate from the project
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "tech.altevel.mortar.Television";
        public const string PLUGIN_NAME = "Television";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
