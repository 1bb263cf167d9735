namespace SydeVex.Mobil;

// The start on this machine: as MainApplication does on Android, hand the app to the host.
public static class Program
{
    public static void Main() => ConsoleHost.Run(MauiProgram.CreateMauiApp);
}
