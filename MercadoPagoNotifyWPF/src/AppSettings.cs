/// <summary>
/// Exposes one shared, synchronized settings instance through Default, created once when the class
/// is first used.
/// </summary>
internal sealed class AppSettings : System.Configuration.ApplicationSettingsBase
{
    private static AppSettings defaultInstance = (AppSettings)Synchronized(new AppSettings());

    public static AppSettings Default
    {
        get { return defaultInstance; }
    }
}
