namespace SydeVex.Mobil;

// The Linux head: as MainApplication does on Android, hand the app to the console host.
public static class Program
{
    /// <summary>
    /// Hands over the factory uncalled; this entry point builds nothing itself.
    /// </summary>
    public static void Main() => ConsoleHost.Run(MauiProgram.CreateMauiApp);
}
