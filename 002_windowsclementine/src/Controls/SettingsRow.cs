/*
 * Lays out a settings entry as a text column (label over description) beside a hosted control, and
 * moves the control under the text when the row gets too narrow. A two-column, two-row grid holds
 * both parts. On SizeChanged, the new width, ControlWidth and the column spacing go to
 * SettingsRowLayout.ShouldStack. ApplyLayout then moves the content host between cell (0,1) and
 * row 1, where it spans both columns. Styles and spacings are looked up in application resources
 * by key, with numeric fallbacks when a key is missing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace windows_clementine.Controls;

/// <summary>
/// XAML child content of a SettingsRow is assigned to RowContent, and that property's callback
/// places it in the content host.
/// </summary>
[ContentProperty(Name = nameof(RowContent))]
public sealed class SettingsRow : UserControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label),
        typeof(string),
        typeof(SettingsRow),
        new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description),
        typeof(string),
        typeof(SettingsRow),
        new PropertyMetadata(string.Empty, OnDescriptionChanged));

    public static readonly DependencyProperty RowContentProperty = DependencyProperty.Register(
        nameof(RowContent),
        typeof(object),
        typeof(SettingsRow),
        new PropertyMetadata(null, OnRowContentChanged));

    /// <summary>
    /// NaN means no fixed width: the control column sizes to its content and the row never stacks.
    /// </summary>
    public static readonly DependencyProperty ControlWidthProperty = DependencyProperty.Register(
        nameof(ControlWidth),
        typeof(double),
        typeof(SettingsRow),
        new PropertyMetadata(double.NaN, OnControlWidthChanged));

    private readonly TextBlock _labelTextBlock = new();
    private readonly TextBlock _descriptionTextBlock = new();
    private readonly ContentPresenter _contentHost = new();
    private readonly StackPanel _textColumn = new();
    private readonly Grid _layout = new();
    /// <summary>
    /// Kept as a field so ApplyControlWidth can switch it between Auto and a fixed pixel width.
    /// </summary>
    private readonly ColumnDefinition _controlColumn = new() { Width = GridLength.Auto };
    private readonly RowDefinition _stackedRow = new() { Height = GridLength.Auto };

    /// <summary>
    /// Starts false, which matches the side-by-side placement the constructor sets up.
    /// </summary>
    private bool _isStacked;

    public SettingsRow()
    {
        _labelTextBlock.Style = TryFindStyle("SettingsItemLabelTextStyle");
        _descriptionTextBlock.Style = TryFindStyle("SettingsItemDescriptionTextStyle");
        _textColumn.Spacing = ReadSpacing("SpacingXSmall", 4);
        _textColumn.Children.Add(_labelTextBlock);
        _textColumn.Children.Add(_descriptionTextBlock);

        _layout.ColumnSpacing = ReadSpacing("SpacingLarge", 16);
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(_controlColumn);
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(_stackedRow);
        _layout.Children.Add(_textColumn);
        Grid.SetColumn(_contentHost, 1);
        _layout.Children.Add(_contentHost);
        Content = _layout;
        SizeChanged += OnSizeChanged;
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object RowContent
    {
        get => GetValue(RowContentProperty);
        set => SetValue(RowContentProperty, value);
    }

    public double ControlWidth
    {
        get => (double)GetValue(ControlWidthProperty);
        set => SetValue(ControlWidthProperty, value);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        ApplyLayout(SettingsRowLayout.ShouldStack(args.NewSize.Width, ControlWidth, _layout.ColumnSpacing));
    }

    private void ApplyLayout(bool stacked)
    {
        // Ignores SizeChanged events that do not cross the stacking threshold, so the host moves
        // only when the state actually changes.
        if (stacked == _isStacked)
        {
            return;
        }

        _isStacked = stacked;
        Grid.SetColumn(_contentHost, stacked ? 0 : 1);
        Grid.SetRow(_contentHost, stacked ? 1 : 0);
        Grid.SetColumnSpan(_contentHost, stacked ? 2 : 1);
        // The gap between rows only applies once the second row is in use; side by side it is
        // zero.
        _layout.RowSpacing = stacked ? ReadSpacing("SpacingSmall", 8) : 0;
        // Re-applied because the column width depends on the new stacked state.
        ApplyControlWidth(ControlWidth);
    }

    private void ApplyControlWidth(double width)
    {
        // The column is Auto whenever the row is stacked or no width is set. Otherwise column 1 is
        // fixed to ControlWidth; for example, 200 gives a 200-pixel column.
        _controlColumn.Width = _isStacked || double.IsNaN(width)
            ? GridLength.Auto
            : new GridLength(width);
    }

    private static void OnLabelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((SettingsRow)sender)._labelTextBlock.Text = args.NewValue as string ?? string.Empty;
    }

    private static void OnDescriptionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((SettingsRow)sender)._descriptionTextBlock.Text = args.NewValue as string ?? string.Empty;
    }

    private static void OnRowContentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((SettingsRow)sender)._contentHost.Content = args.NewValue;
    }

    private static void OnControlWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((SettingsRow)sender).ApplyControlWidth(args.NewValue is double width ? width : double.NaN);
    }

    internal static Style? TryFindStyle(string resourceKey)
    {
        // Returns null when the key is absent or the value is not a Style, leaving the TextBlock
        // with its default look.
        return Application.Current.Resources.TryGetValue(resourceKey, out var value) ? value as Style : null;
    }

    private static double ReadSpacing(string resourceKey, double fallback)
    {
        // A resource that exists but is not a double also falls back to the given default.
        return Application.Current.Resources.TryGetValue(resourceKey, out var value) && value is double spacing
            ? spacing
            : fallback;
    }
}

/// <summary>
/// Holds the width rule that SettingsRow.OnSizeChanged uses to decide stacking.
/// </summary>
internal static class SettingsRowLayout
{
    internal const double MinimumTextWidth = 240;

    internal static bool ShouldStack(double rowWidth, double controlWidth, double columnSpacing)
    {
        // Stacks when the text would get less than 240 pixels. Row 500, control 260 and spacing 16
        // leave 224, so the row stacks; row 600 leaves 324, so it stays side by side. A row width
        // of zero never stacks.
        return !double.IsNaN(controlWidth) &&
               rowWidth > 0 &&
               rowWidth - controlWidth - columnSpacing < MinimumTextWidth;
    }
}
