/*
 * Identity constants for the BepInPlugin attribute; the GUID also names the Harmony instance.
 */
namespace MoreCustomisations;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "syteza.morecustomisations";
    public const string PLUGIN_NAME = "MoreCustomisations";
    public const string PLUGIN_VERSION = "0.5.0";
}
