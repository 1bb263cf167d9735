// Stand-in for MAUI's bindable object model (Microsoft.Maui.Controls): bindable properties,
// local and style values, {Binding}, {AppThemeBinding}, BindingContext inheritance, styles and resources.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls;

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

public sealed class BindableProperty
{
    public string PropertyName { get; }
    public Type ReturnType { get; }
    public Type DeclaringType { get; }
    public object? DefaultValue { get; }
    internal BindingPropertyChangedDelegate? Changed { get; }

    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue, BindingPropertyChangedDelegate? changed)
    {
        PropertyName = name;
        ReturnType = returnType;
        DeclaringType = declaringType;
        DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
        Changed = changed;
    }

    /// <summary>
    /// The defaultBindingMode argument is dropped in this stub. MAUI stores it and uses it when a
    /// binding's mode is Default.
    /// </summary>
    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, propertyChanged);

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, propertyChanged);

    /// <summary>Finds the "{name}Property" field on a type or its bases.</summary>
    internal static BindableProperty? Find(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var f = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (f?.GetValue(null) is BindableProperty bp) return bp;
        }
        return null;
    }
}

/// <summary>A value that depends on the app theme ({AppThemeBinding}, SetAppThemeColor).</summary>
public sealed class AppThemeValue
{
    public object? Light { get; init; }
    public object? Dark { get; init; }

    internal static object? Resolve(object? v)
    {
        if (v is not AppThemeValue t) return v;
        // The theme is read each time a value is fetched, and no PropertyChanged is raised when it
        // changes. MAUI updates theme-bound properties and notifies listeners when the requested
        // theme changes.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        return dark ? t.Dark ?? t.Light : t.Light ?? t.Dark;
    }
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
}

public sealed class Binding : BindingBase
{
    public Binding() { }
    /// <summary>
    /// The converter and converterParameter arguments are ignored here, so values reach the target
    /// unconverted. In MAUI the binding keeps the converter and runs every value through it.
    /// </summary>
    public Binding(string path, BindingMode mode = BindingMode.Default, object? converter = null, object? converterParameter = null, string? stringFormat = null, object? source = null)
    {
        Path = path;
        Mode = mode;
        StringFormat = stringFormat;
        Source = source;
    }

    public string Path { get; set; } = ".";
    public object? Source { get; set; }

    internal object? Evaluate(object? context)
    {
        var value = Source ?? context;
        if (Path != "." && !string.IsNullOrEmpty(Path))
        {
            foreach (var part in Path.Split('.'))
            {
                if (value is null) return null;
                value = value.GetType().GetProperty(part)?.GetValue(value);
            }
        }
        return StringFormat is null || value is null ? value : string.Format(StringFormat, value);
    }
}

public abstract class BindableObject : INotifyPropertyChanged
{
    readonly Dictionary<BindableProperty, object?> _local = new();
    readonly Dictionary<BindableProperty, object?> _style = new();
    readonly Dictionary<BindableProperty, BindingBase> _bindings = new();
    object? _context;
    bool _contextIsOwn;
    INotifyPropertyChanged? _observed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public object GetValue(BindableProperty property)
    {
        var v = _local.TryGetValue(property, out var l) ? l
            : _style.TryGetValue(property, out var s) ? s
            : property.DefaultValue;
        return AppThemeValue.Resolve(v)!;
    }

    /// <summary>
    /// In this stub SetValue leaves any binding on the property in place, and the next
    /// ApplyBindings writes the bound value over the local one. MAUI's SetValue removes a one-way
    /// binding from the property.
    /// </summary>
    public void SetValue(BindableProperty property, object? value) => SetLayer(_local, property, value);

    internal void SetStyleValue(BindableProperty property, object? value) => SetLayer(_style, property, value);

    internal void ClearStyleValues()
    {
        foreach (var p in _style.Keys.ToList()) SetLayer(_style, p, null, remove: true);
    }

    void SetLayer(Dictionary<BindableProperty, object?> layer, BindableProperty property, object? value, bool remove = false)
    {
        var old = GetValue(property);
        if (remove) layer.Remove(property);
        else layer[property] = value is AppThemeValue t
            ? new AppThemeValue { Light = Convert(t.Light, property.ReturnType), Dark = Convert(t.Dark, property.ReturnType) }
            : Convert(value, property.ReturnType);
        var now = GetValue(property);
        if (!Equals(old, now))
        {
            property.Changed?.Invoke(this, old, now);
            OnPropertyChanged(property.PropertyName);
        }
    }

    static object? Convert(object? value, Type type) =>
        value is null || type.IsInstanceOfType(value) ? value : Xaml.XamlValueConverter.Convert(value, type);

    public object? BindingContext
    {
        get => _context;
        set
        {
            _contextIsOwn = true;
            SetContext(value);
        }
    }

    internal void InheritBindingContext(object? context)
    {
        if (!_contextIsOwn) SetContext(context);
    }

    void SetContext(object? value)
    {
        if (ReferenceEquals(_context, value)) return;
        _context = value;
        if (_observed != null) _observed.PropertyChanged -= OnContextPropertyChanged;
        _observed = value as INotifyPropertyChanged;
        if (_observed != null) _observed.PropertyChanged += OnContextPropertyChanged;
        ApplyBindings();
        OnBindingContextChanged();
    }

    void OnContextPropertyChanged(object? sender, PropertyChangedEventArgs e) => ApplyBindings();

    protected virtual void OnBindingContextChanged() { }

    public void SetBinding(BindableProperty targetProperty, BindingBase binding)
    {
        _bindings[targetProperty] = binding;
        ApplyBindings();
    }

    /// <summary>
    /// Values flow only from the binding context to the target here, whatever the Mode. Unlike
    /// MAUI, a TwoWay or OneWayToSource binding never writes the target's value back to the source.
    /// </summary>
    void ApplyBindings()
    {
        foreach (var (property, binding) in _bindings)
        {
            if (binding is Binding b && (b.Source != null || _context != null))
                SetValue(property, b.Evaluate(_context));
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public IDispatcher Dispatcher => ApplicationModel.MainThreadDispatcher.Instance;
}

public class Style
{
    public Style(Type targetType) => TargetType = targetType;
    public Type TargetType { get; }
    public IList<Setter> Setters { get; } = new List<Setter>();
    public Style? BasedOn { get; set; }

    internal void Apply(BindableObject target)
    {
        BasedOn?.Apply(target);
        foreach (var s in Setters)
            if (s.Property != null) target.SetStyleValue(s.Property, s.Value);
    }
}

public class Setter
{
    public BindableProperty? Property { get; set; }
    public object? Value { get; set; }
}

public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
{
    readonly Dictionary<string, object> _values = new();

    public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
    /// <summary>
    /// Setting Source only stores the Uri in this stub. In MAUI it loads the resources of that XAML
    /// dictionary.
    /// </summary>
    public Uri? Source { get; set; }

    public object this[string key]
    {
        get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"Kaynak bulunamadı: {key}");
        set => _values[key] = value;
    }

    public void Add(string key, object value) => _values[key] = value;
    public void Add(Style style) => _values[style.TargetType.FullName!] = style;
    public bool ContainsKey(string key) => TryGetValue(key, out _);

    public bool TryGetValue(string key, out object value)
    {
        if (_values.TryGetValue(key, out value!)) return true;
        foreach (var merged in MergedDictionaries.Reverse())
            if (merged.TryGetValue(key, out value)) return true;
        return false;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Names given with x:Name inside one XAML root.</summary>
public static class NameScopeExtensions
{
    public static T FindByName<T>(this Element element, string name)
    {
        for (Element? e = element; e != null; e = e.Parent)
            if (e.NameScope != null && e.NameScope.TryGetValue(name, out var v))
                return (T)v;
        return default!;
    }
}

public class Element : BindableObject
{
    Element? _parent;

    public Element? Parent
    {
        get => _parent;
        set
        {
            _parent = value;
            InheritBindingContext(value?.BindingContext);
        }
    }

    /// <summary>The x:Name this element was given.</summary>
    public string? XName { get; internal set; }

    internal Dictionary<string, object>? NameScope { get; set; }

    /// <summary>The elements directly below this one, in display order.</summary>
    public virtual IEnumerable<Element> LogicalChildren => [];

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        foreach (var child in LogicalChildren)
            child.InheritBindingContext(BindingContext);
    }

    internal void Adopt(Element? child)
    {
        if (child != null) child.Parent = this;
    }
}

/// <summary>A list whose items get this element as parent.</summary>
public sealed class ElementList<T> : System.Collections.ObjectModel.Collection<T>
{
    readonly Element _owner;
    internal ElementList(Element owner) => _owner = owner;

    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        if (item is Element e) e.Parent = _owner;
    }

    protected override void SetItem(int index, T item)
    {
        base.SetItem(index, item);
        if (item is Element e) e.Parent = _owner;
    }
}

public interface IDispatcher
{
    Task DispatchAsync(Action action);
}
