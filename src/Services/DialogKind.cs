/*
 * Dialog categories: four message kinds, plus Confirm for dialogs that ask the user a question.
 */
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
