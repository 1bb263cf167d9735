/*
 * Keeps one IServiceProvider in a static property so objects built without injection can resolve
 * services; GetRequiredService throws until Initialize has run.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SydeVex.Mobil.Helpers;

// Sayfaların parametresiz kurucuları servisleri buradan alır (MauiProgram başlatır).
public static class ServiceHelper
{
    public static IServiceProvider Services { get; private set; } = null!;

    public static void Initialize(IServiceProvider services) => Services = services;

    public static T GetRequiredService<T>() where T : notnull => Services.GetRequiredService<T>();
}
