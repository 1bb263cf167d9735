// Stand-in for MAUI's controls (Microsoft.Maui.Controls): the views, layouts, gestures and shapes
// the app uses, with their bindable properties and events. Nothing is drawn: the console host reads them.
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui.Controls.Shapes;

namespace Microsoft.Maui
{
    public interface IView { }
    public interface IActivationState { }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static implicit operator Thickness(double uniform) => new(uniform);
    }

    public struct CornerRadius
    {
        public double TopLeft, TopRight, BottomLeft, BottomRight;
        public CornerRadius(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight) { TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight; }
        public static implicit operator CornerRadius(double uniform) => new(uniform);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type = GridUnitType.Absolute) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
        public static implicit operator GridLength(double value) => new(value);
    }

    public enum TextAlignment { Start, Center, End, Justify }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum Aspect { AspectFit, AspectFill, Fill, Center }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }

    public class Keyboard
    {
        public static Keyboard Default { get; } = new();
        public static Keyboard Email { get; } = new();
        public static Keyboard Numeric { get; } = new();
        public static Keyboard Telephone { get; } = new();
    }

    public class Easing
    {
        public static Easing CubicIn { get; } = new();
        public static Easing CubicOut { get; } = new();
    }
}

namespace Microsoft.Maui.Controls
{
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum SelectionMode { None, Single, Multiple }
    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }
        public static LayoutOptions Start => new(LayoutAlignment.Start, false);
        public static LayoutOptions Center => new(LayoutAlignment.Center, false);
        public static LayoutOptions End => new(LayoutAlignment.End, false);
        public static LayoutOptions Fill => new(LayoutAlignment.Fill, false);
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) => Value = value;
        public bool Value { get; }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object? parameter) => Parameter = parameter;
        public object? Parameter { get; }
    }

    public class PointerEventArgs : EventArgs { }

    public abstract class Brush : Element
    {
        public static Brush Black => new SolidColorBrush(Colors.Black);
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) => Color = color;
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(SolidColorBrush));
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class Shadow : Element
    {
        public Brush? Brush { get; set; }
        public Point Offset { get; set; }
        public float Radius { get; set; }
        public float Opacity { get; set; }
    }

    public class DoubleCollection : List<double> { }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        /// <summary>
        /// Every string becomes a FileImageSource in this stub, while MAUI's conversion turns an
        /// absolute non-file URI into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; } = string.Empty;
        public override string ToString() => File;
    }

    public interface IGestureRecognizer { }

    public class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public object? CommandParameter { get; set; }
        public event EventHandler<TappedEventArgs>? Tapped;
        internal void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
    }

    public class PointerGestureRecognizer : Element, IGestureRecognizer
    {
        /// <summary>
        /// No member of this stub raises these three events, so their handlers never run; MAUI
        /// raises them from pointer input.
        /// </summary>
        public event EventHandler<PointerEventArgs>? PointerPressed;
        public event EventHandler<PointerEventArgs>? PointerReleased;
        public event EventHandler<PointerEventArgs>? PointerExited;
    }

    public abstract class Behavior : BindableObject { }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected virtual void OnAttachedTo(T bindable) { }
        protected virtual void OnDetachingFrom(T bindable) { }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement),
            propertyChanged: (b, _, n) => { b.ClearStyleValues(); (n as Style)?.Apply(b); });

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public Style? Style { get => (Style?)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
        /// <summary>
        /// These are plain auto-properties in this stub, while MAUI defines them as bindable
        /// properties, so setting them raises no property-change notification here.
        /// </summary>
        public double MinimumHeightRequest { get; set; }
        public double MinimumWidthRequest { get; set; }
        public double MaximumHeightRequest { get; set; }
        public double MaximumWidthRequest { get; set; }
        public double Scale { get; set; } = 1;
        public bool InputTransparent { get; set; }
        public Shadow? Shadow { get; set; }

        ResourceDictionary? _resources;
        public ResourceDictionary Resources { get => _resources ??= new(); set => _resources = value; }
        internal ResourceDictionary? ResourcesOrNull => _resources;

        public bool IsFocused { get; private set; }
        public event EventHandler<FocusEventArgs>? Focused;
        public event EventHandler<FocusEventArgs>? Unfocused;

        public bool Focus()
        {
            if (!IsEnabled) return false;
            IsFocused = true;
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused) return;
            IsFocused = false;
            Unfocused?.Invoke(this, new FocusEventArgs(this, false));
        }
    }

    public class View : VisualElement, IView
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View));
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
    }

    [ContentProperty(nameof(Text))]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14.0);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public double CharacterSpacing { get; set; }
        public int MaxLines { get; set; } = -1;
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), 14.0);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Button));
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(Button), -1);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Button));
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public double BorderWidth { get; set; }
        public event EventHandler? Clicked;
        public void SendClicked() { if (IsEnabled) Clicked?.Invoke(this, EventArgs.Empty); }
    }

    public class Entry : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Entry),
            propertyChanged: (b, o, n) => ((Entry)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string?)o, (string?)n)));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Entry));
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(Entry));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Entry), 14.0);
        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public string? Placeholder { get; set; }
        public bool IsPassword { get; set; }
        public bool IsReadOnly { get; set; }
        public int MaxLength { get; set; } = int.MaxValue;
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public ReturnType ReturnType { get; set; }
        public event EventHandler<TextChangedEventArgs>? TextChanged;
        public event EventHandler? Completed;
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1,
            propertyChanged: (b, _, _) => ((Picker)b).SelectedIndexChanged?.Invoke(b, EventArgs.Empty));
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Picker));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker));

        IList? _itemsSource;

        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public BindingBase? ItemDisplayBinding { get; set; }

        public IList? ItemsSource
        {
            get => _itemsSource;
            set
            {
                _itemsSource = value;
                SelectedIndex = -1;
            }
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            // Out-of-range values become -1 in this stub, so 5 with three items gives -1, whereas
            // MAUI clamps the value into -1..Count-1 and would give 2.
            set => SetValue(SelectedIndexProperty, _itemsSource == null || value < -1 || value >= _itemsSource.Count ? -1 : value);
        }

        public object? SelectedItem
        {
            get => SelectedIndex >= 0 ? _itemsSource![SelectedIndex] : null;
            set => SelectedIndex = value == null || _itemsSource == null ? -1 : _itemsSource.IndexOf(value);
        }

        public event EventHandler? SelectedIndexChanged;

        /// <summary>The text a row shows: ItemDisplayBinding's path, else the item itself.</summary>
        public string DisplayText(object? item) =>
            (ItemDisplayBinding is Binding b ? b.Evaluate(item) : item)?.ToString() ?? string.Empty;
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch),
            propertyChanged: (b, _, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public event EventHandler<ToggledEventArgs>? Toggled;
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));
        public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get; set; }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(ActivityIndicator));
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(ActivityIndicator));
        public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(BoxView));
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public CornerRadius CornerRadius { get; set; }
    }

    [ContentProperty(nameof(Content))]
    public class Border : View
    {
        public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Border));
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Border), 1.0);
        public static readonly BindableProperty StrokeShapeProperty = BindableProperty.Create(nameof(StrokeShape), typeof(Shape), typeof(Border));
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Border));
        View? _content;

        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public Shape? StrokeShape { get => (Shape?)GetValue(StrokeShapeProperty); set => SetValue(StrokeShapeProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public DoubleCollection? StrokeDashArray { get; set; }
        public View? Content { get => _content; set { _content = value; Adopt(value); } }
        public override IEnumerable<Element> LogicalChildren => _content is null ? [] : [_content];
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
    {
        View? _content;
        public View? Content { get => _content; set { _content = value; Adopt(value); } }
        public ScrollOrientation Orientation { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public Thickness Padding { get; set; }
        public override IEnumerable<Element> LogicalChildren => _content is null ? [] : [_content];
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout));
        protected Layout() => Children = new ElementList<IView>(this);
        public IList<IView> Children { get; }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public void Add(IView child) => Children.Add(child);
        public void Clear() => Children.Clear();
        public override IEnumerable<Element> LogicalChildren => Children.OfType<Element>();
    }

    public abstract class StackBase : Layout
    {
        public double Spacing { get; set; }
    }

    public class VerticalStackLayout : StackBase { }
    public class HorizontalStackLayout : StackBase { }

    public class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition> { }
    public class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }

        public static void SetRow(BindableObject b, int value) => b.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject b, int value) => b.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject b, int value) => b.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject b, int value) => b.SetValue(ColumnSpanProperty, value);
    }

    public static class GridExtensions
    {
        public static void Add(this Grid grid, IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject b)
            {
                Grid.SetColumn(b, column);
                Grid.SetRow(b, row);
            }
            grid.Children.Add(view);
        }
    }

    public class CollectionView : View
    {
        IEnumerable? _itemsSource;
        DataTemplate? _itemTemplate;
        readonly List<View> _itemViews = new();

        /// <summary>
        /// Only stored: this stub has no SelectedItem or SelectionChanged, unlike MAUI's
        /// CollectionView.
        /// </summary>
        public SelectionMode SelectionMode { get; set; }

        public IEnumerable? ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged oldObs) oldObs.CollectionChanged -= OnItemsChanged;
                _itemsSource = value;
                if (value is INotifyCollectionChanged obs) obs.CollectionChanged += OnItemsChanged;
                Materialize();
            }
        }

        public DataTemplate? ItemTemplate { get => _itemTemplate; set { _itemTemplate = value; Materialize(); } }

        void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Materialize();

        void Materialize()
        {
            _itemViews.Clear();
            if (_itemsSource == null) return;
            foreach (var item in _itemsSource)
            {
                // Every item view is built up front and rebuilt after each ItemsSource, template
                // or collection change, whereas MAUI's CollectionView creates item views as they
                // scroll into view.
                var view = _itemTemplate?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                view.Parent = this;
                _itemViews.Add(view);
            }
        }

        public override IEnumerable<Element> LogicalChildren => _itemViews;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public static class ViewExtensions
    {
        // Animations complete at once: there is nothing to draw.
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing? easing = null)
        {
            view.Scale = scale;
            return Task.FromResult(true);
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Color? light, Color? dark)
            => self.SetValue(targetProperty, new AppThemeValue { Light = light, Dark = dark });
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public abstract class Shape : View { }

    public class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}
