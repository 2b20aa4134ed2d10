// Stand-in for the ConfigurationManagerAttributes class that plug-ins put in a ConfigDescription's tags to tell
// config editors how to show a setting. Global namespace, so it resolves from any plug-in file. Only IsAdminOnly.
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the setting; on a server it is synced to clients.</summary>
    public bool IsAdminOnly;
}
