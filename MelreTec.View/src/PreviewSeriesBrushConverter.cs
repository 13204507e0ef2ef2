/*
 * Turns a theme brush key, given as the first binding value, into the matching preview brush from
 * ThemeManager. A non-string first value returns DependencyProperty.UnsetValue, so the binding
 * falls back to its fallback or default value. The converter only works one way.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelreTec.Common;

namespace MelreTec.View;

/// <summary>
/// Values: string theme brush key.
/// </summary>
public sealed class PreviewSeriesBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Only values[0] is read; any other bound values are ignored.
        if (values[0] is not string key)
        {
            return DependencyProperty.UnsetValue;
        }
        return GetBrush(key);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Each recognized key returns the ThemeManager property of the same name; any other string
    /// throws ArgumentOutOfRangeException instead of yielding a default brush.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Defensive default for unknown keys.")]
    internal static SolidColorBrush GetBrush(string key)
    {
        ThemeManager theme = ThemeManager.Instance;
        Brush brush = key switch
        {
            "PreviewRawBrush" => theme.PreviewRawBrush,
            "PreviewPassedBrush" => theme.PreviewPassedBrush,
            "PreviewFailedBrush" => theme.PreviewFailedBrush,
            "PreviewPressure1Brush" => theme.PreviewPressure1Brush,
            "PreviewPressure2Brush" => theme.PreviewPressure2Brush,
            "PreviewPressure3Brush" => theme.PreviewPressure3Brush,
            "PreviewPressure4Brush" => theme.PreviewPressure4Brush,
            "PreviewWindowBrush" => theme.PreviewWindowBrush,
            "PreviewOnsetBrush" => theme.PreviewOnsetBrush,
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown preview series color.")
        };
        // The cast throws InvalidCastException if the theme supplies a brush that is not a
        // SolidColorBrush.
        return (SolidColorBrush)brush;
    }
}
