// Stand-in for the MAUI Essentials members the app calls and for the phone behind them
// (Microsoft.Maui.Storage/Networking/ApplicationModel/Media): storage is files under an app-data folder
// (env SYDEVEX_DATA_DIR), the network, camera and browser are set and read by the console host.
using System.Text.Json;

namespace Microsoft.Maui.ApplicationModel
{
    public enum AppTheme { Unspecified, Light, Dark }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public static class MainThread
    {
        public static bool IsMainThread => Hosting.UiThread.Current is not { } ui || ui.IsCurrent;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Hosting.UiThread.Current is { } ui) ui.Post(_ => action(), null);
            else action();
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync(() => { action(); return Task.CompletedTask; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) =>
            InvokeOnMainThreadAsync(() => Task.FromResult(func()));

        public static async Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            await InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread) return funcTask();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(async () =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }
    }

    internal sealed class MainThreadDispatcher : Controls.IDispatcher
    {
        public static MainThreadDispatcher Instance { get; } = new();
        public Task DispatchAsync(Action action) => MainThread.InvokeOnMainThreadAsync(action);
    }

    public enum BrowserLaunchMode { SystemPreferred, External }

    public interface IBrowser
    {
        Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode);
    }

    /// <summary>The phone's browser: remembers what it was asked to open.</summary>
    public sealed class Browser : IBrowser
    {
        public static IBrowser Default { get; } = new Browser();
        public static List<Uri> Opened { get; } = new();

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Opened.Add(uri);
            // Always reports success and opens nothing. MAUI's result tells whether the browser
            // could be launched.
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        /// <summary>The app-data folder: env SYDEVEX_DATA_DIR, else the user's local data folder.</summary>
        public static string AppDataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("SYDEVEX_DATA_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeVex.Mobil");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    /// <summary>A JSON file of string values in the app-data folder.</summary>
    internal static class KeyValueFile
    {
        static readonly object Gate = new();

        public static Dictionary<string, string> Read(string name)
        {
            lock (Gate)
            {
                var path = Path.Combine(FileSystem.AppDataDirectory, name);
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                    : new();
            }
        }

        public static void Update(string name, Action<Dictionary<string, string>> change)
        {
            lock (Gate)
            {
                var values = Read(name);
                change(values);
                File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, name), JsonSerializer.Serialize(values));
            }
        }
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values are written as plain JSON text in the app-data folder. MAUI instead keeps them in
        /// the platform's protected key store.
        /// </summary>
        const string FileName = "securestorage.json";
        public static Task<string?> GetAsync(string key) => Task.FromResult(KeyValueFile.Read(FileName).GetValueOrDefault(key));
        public static Task SetAsync(string key, string value) { KeyValueFile.Update(FileName, d => d[key] = value); return Task.CompletedTask; }
        public static bool Remove(string key) { var removed = false; KeyValueFile.Update(FileName, d => removed = d.Remove(key)); return removed; }
    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);
        void Set<T>(string key, T value);
    }

    public sealed class Preferences : IPreferences
    {
        const string FileName = "preferences.json";
        public static IPreferences Default { get; } = new Preferences();
        public static T Get<T>(string key, T defaultValue) => Default.Get(key, defaultValue);
        public static void Set<T>(string key, T value) => Default.Set(key, value);

        /// <summary>
        /// Any JSON-serializable type is accepted here. MAUI's Preferences handle only a fixed set
        /// of simple types and throw for others.
        /// </summary>
        T IPreferences.Get<T>(string key, T defaultValue) =>
            KeyValueFile.Read(FileName).TryGetValue(key, out var s) ? JsonSerializer.Deserialize<T>(s)! : defaultValue;

        void IPreferences.Set<T>(string key, T value) => KeyValueFile.Update(FileName, d => d[key] = JsonSerializer.Serialize(value));
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;
        public NetworkAccess NetworkAccess { get; }
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
    }

    /// <summary>The phone's connection: on until the console host turns it off.</summary>
    public sealed class Connectivity : IConnectivity
    {
        static NetworkAccess _access = NetworkAccess.Internet;
        public static IConnectivity Current { get; } = new Connectivity();
        public static event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
        NetworkAccess IConnectivity.NetworkAccess => _access;

        public static void SetNetworkAccess(NetworkAccess access)
        {
            if (_access == access) return;
            _access = access;
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
        }
    }
}

namespace Microsoft.Maui.Media
{
    using Microsoft.Maui.Storage;

    public class MediaPickerOptions
    {
        public string? Title { get; set; }
    }

    public interface IMediaPicker
    {
        bool IsCaptureSupported { get; }
        Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null);
    }

    /// <summary>The phone's camera: returns the photo the console host set for the next capture, else nothing (cancelled).</summary>
    public sealed class MediaPicker : IMediaPicker
    {
        public static IMediaPicker Default { get; } = new MediaPicker();
        public static string? NextPhoto { get; set; }
        /// <summary>
        /// Always true in this stub. In MAUI it depends on whether the device has a usable camera.
        /// </summary>
        public bool IsCaptureSupported => true;

        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
        {
            var photo = NextPhoto;
            NextPhoto = null;
            return Task.FromResult(photo is null ? null : new FileResult(Path.GetFullPath(photo)));
        }
    }
}
