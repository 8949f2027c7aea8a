/*
 * Renders a small rounded flag for a country code: an SVG from the app's Assets/Flags folder when
 * one exists for that code, otherwise a blue tile showing the code's first two letters. The
 * available codes are read from disk once into a static, case-insensitive set that every instance
 * and HasFlagFor share. Setting CountryCode runs UpdateFlag, which normalizes the code and
 * replaces the frame's child. If the SVG later fails to load, the image is replaced by the same
 * fallback tile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace windows_clementine.Controls;

public sealed class CountryFlagView : UserControl
{
    public static readonly DependencyProperty CountryCodeProperty = DependencyProperty.Register(
        nameof(CountryCode),
        typeof(string),
        typeof(CountryFlagView),
        new PropertyMetadata(null, OnCountryCodeChanged));

    private const double FlagCornerRadius = 3;

    /// <summary>
    /// Filled once, the first time the type is used. If the set is empty, every code renders the
    /// fallback tile.
    /// </summary>
    private static readonly HashSet<string> AvailableFlagCodes = LoadAvailableFlagCodes();

    private readonly Border _frame;

    public CountryFlagView()
    {
        Width = 38;
        Height = 26;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        _frame = new Border
        {
            CornerRadius = new CornerRadius(FlagCornerRadius),
            BorderThickness = new Thickness(0)
        };

        Content = _frame;
        // Shows the "--" tile until a code is assigned, because the null default raises no change
        // callback.
        UpdateFlag(string.Empty);
    }

    public string CountryCode
    {
        get => (string)GetValue(CountryCodeProperty);
        set => SetValue(CountryCodeProperty, value);
    }

    public static bool HasFlagFor(string? countryCode)
    {
        // Trims but does not lowercase. The set's ignore-case comparer still lets "DE" and " de "
        // both match a de.svg file.
        return !string.IsNullOrWhiteSpace(countryCode) && AvailableFlagCodes.Contains(countryCode.Trim());
    }

    public static int AvailableFlagCount => AvailableFlagCodes.Count;

    private static void OnCountryCodeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is CountryFlagView control)
        {
            // A null value is passed on as empty, which produces the "--" tile.
            control.UpdateFlag(e.NewValue as string ?? string.Empty);
        }
    }

    private void UpdateFlag(string countryCode)
    {
        // Lowercasing yields the lowercase asset file name that the ms-appx URI below is built
        // from.
        var normalized = countryCode.Trim().ToLowerInvariant();
        _frame.BorderThickness = new Thickness(0);
        _frame.BorderBrush = null;

        _frame.Child = BuildFlag(normalized);
    }

    private UIElement BuildFlag(string countryCode)
    {
        if (!AvailableFlagCodes.Contains(countryCode))
        {
            return BuildFallbackFlag(countryCode);
        }

        var image = new Image
        {
            Stretch = Stretch.UniformToFill
        };

        var source = new SvgImageSource(new Uri($"ms-appx:///Assets/Flags/{countryCode}.svg"));

        // Both failure events replace the frame's child after the fact. A code listed on disk
        // whose file cannot be read therefore still ends as a fallback tile.
        source.OpenFailed += (_, _) => _frame.Child = BuildFallbackFlag(countryCode);
        image.ImageFailed += (_, _) => _frame.Child = BuildFallbackFlag(countryCode);

        image.Source = source;
        return image;
    }

    private static HashSet<string> LoadAvailableFlagCodes()
    {
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Flags");
            if (!Directory.Exists(folder))
            {
                return codes;
            }

            foreach (var file in Directory.EnumerateFiles(folder, "*.svg"))
            {
                // The file name without .svg becomes the code; for example, Assets/Flags/fr.svg
                // adds "fr".
                codes.Add(Path.GetFileNameWithoutExtension(file));
            }
        }
        catch
        {
        }

        // If an exception was thrown above, the set holds only the codes added before it, possibly
        // none.
        return codes;
    }

    private static UIElement BuildFallbackFlag(string countryCode)
    {
        // Takes at most two characters and uppercases them: "deu" gives "DE", "x" gives "X", and
        // an empty code gives "--".
        var label = string.IsNullOrWhiteSpace(countryCode)
            ? "--"
            : countryCode[..Math.Min(2, countryCode.Length)].ToUpperInvariant();

        var grid = new Grid
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 74, 94, 170))
        };

        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        return grid;
    }

}
