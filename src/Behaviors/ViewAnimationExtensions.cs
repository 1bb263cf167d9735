/*
 * Provides scale animations as View extensions, each shrinking with CubicOut and restoring to 1.0
 * with CubicIn. The variants differ mainly in how much of the animation the returned task covers.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace SydeVex.Mobil.Behaviors;

/// <summary>
/// Butona tıklanınca navigasyondan ÖNCE uygulanacak hızlı bekleyerek animasyon.
/// await kullanır — animasyon bitmeden navigasyon başlamaz.
/// </summary>
public static class ViewAnimationExtensions
{
    public static async Task AnimateTapForNavAsync(this View view, double scale = 0.94, uint duration = 35)
    {
        await view.ScaleTo(scale, duration, Easing.CubicOut);
        // The restore is discarded and not awaited, so a caller's await ends after the 35 ms
        // shrink and the grow runs during navigation.
        _ = view.ScaleTo(1.0, duration, Easing.CubicIn);
    }

    public static async Task AnimateTapAsync(this View view, double scale = 0.94, uint duration = 40)
    {
        await view.ScaleTo(scale, duration, Easing.CubicOut);
        await view.ScaleTo(1.0, duration, Easing.CubicIn);
    }

    public static void AnimateTap(this View view, double scale = 0.94, uint duration = 40)
    {
        // The caller does not wait, because the task is discarded.
        _ = view.AnimateTapAsync(scale, duration);
    }

    public static async Task AnimatePressAsync(this View view, double scale = 0.94, uint duration = 30)
    {
        await view.ScaleTo(scale, duration, Easing.CubicOut);
    }

    /// <summary>
    /// Pairs with AnimatePressAsync when press and release come from separate events.
    /// </summary>
    public static async Task AnimateReleaseAsync(this View view, uint duration = 30)
    {
        await view.ScaleTo(1.0, duration, Easing.CubicIn);
    }
}
