using Microsoft.Extensions.DependencyInjection;

#pragma warning disable CS8618
namespace SydeVex.Mobil.Services
{
    public enum DialogKind
    {
        Info,
        Success,
        Warning,
        Error,
        Confirm
    }
}
#pragma warning restore CS8618
