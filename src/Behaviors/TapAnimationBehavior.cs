/*
 * Adds a press animation to any View. OnAttachedTo adds one tap recognizer and one pointer
 * recognizer and keeps references to both so OnDetachingFrom can remove exactly those. A pointer
 * press shrinks the view to Scale, and a release or exit brings it back to 1.0. A plain tap plays
 * both halves one after the other. All handlers share _view and return early once detach has set
 * it to null.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace SydeVex.Mobil.Behaviors;

public class TapAnimationBehavior : Behavior<View>
{
    /// <summary>
    /// The default of 0.95 shrinks the view to 95% of its size while it is pressed.
    /// </summary>
    public static readonly BindableProperty ScaleProperty = BindableProperty.Create(
        nameof(Scale), typeof(double), typeof(TapAnimationBehavior), 0.95);

    /// <summary>
    /// Each ScaleTo call gets Duration / 2 with uint division, so the default 80 gives 40 ms per
    /// half and an odd value like 81 also gives 40.
    /// </summary>
    public static readonly BindableProperty DurationProperty = BindableProperty.Create(
        nameof(Duration), typeof(uint), typeof(TapAnimationBehavior), (uint)80);

    View? _view;
    TapGestureRecognizer? _tap;
    PointerGestureRecognizer? _pointer;

    public double Scale
    {
        get => (double)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    public uint Duration
    {
        get => (uint)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    protected override void OnAttachedTo(View bindable)
    {
        base.OnAttachedTo(bindable);
        _view = bindable;

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        bindable.GestureRecognizers.Add(tap);
        _tap = tap;

        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += OnPointerPressed;
        pointer.PointerReleased += OnPointerReleased;
        // Exit is handled the same way as release, so a view pressed and then left by the pointer
        // does not stay shrunk.
        pointer.PointerExited += OnPointerReleased;
        bindable.GestureRecognizers.Add(pointer);
        _pointer = pointer;
    }

    protected override void OnDetachingFrom(View bindable)
    {
        base.OnDetachingFrom(bindable);
        if (_tap != null) bindable.GestureRecognizers.Remove(_tap);
        if (_pointer != null) bindable.GestureRecognizers.Remove(_pointer);
        // Clearing this makes any gesture event that arrives after detach do nothing.
        _view = null;
    }

    async void OnPointerPressed(object? sender, PointerEventArgs e)
    {
        if (_view == null) return;
        await _view.ScaleTo(Scale, Duration / 2, Easing.CubicOut);
    }

    async void OnPointerReleased(object? sender, PointerEventArgs e)
    {
        if (_view == null) return;
        await _view.ScaleTo(1.0, Duration / 2, Easing.CubicIn);
    }

    async void OnTapped(object? sender, TappedEventArgs e)
    {
        if (_view == null) return;
        // The shrink is awaited before the grow, so a tap takes about Duration in total.
        await _view.ScaleTo(Scale, Duration / 2, Easing.CubicOut);
        await _view.ScaleTo(1.0, Duration / 2, Easing.CubicIn);
    }
}
