/*
 * Provides WPF helpers for data editors: a template selector keyed by a property's
 * DisplayAttribute, a converter that shows a dash for blank text, and a number-entry mechanism.
 * TypedNumberConverter parses typed text into the bound numeric type and remembers the exact text,
 * so a single write-back right after an update shows it unchanged. TypedNumberInput, registered
 * once from the converter's static constructor, adds handlers for every TextBox. These handlers
 * act only on boxes whose Text binding uses TypedNumberConverter. They commit on Enter or on focus
 * loss and track a per-box IsCommitted flag, raising EditStateChanged at each change. An error
 * tooltip shows the converter's message only after a failed entry has been committed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.TextFormatting;
using MelreTec.Common;
using MelreTec.Services;

namespace MelreTec.View
{
    public class DynamicallyAssignDataEditorsTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The casts require item to be a PropertyDescriptor and container a FrameworkElement;
            // the template name is used as a resource key, and if no DataTemplate is found the
            // base selector decides.
            return ((FrameworkElement)container).TryFindResource(GetTemplateName((PropertyDescriptor)item)) as
                       DataTemplate
                   ?? base.SelectTemplate(item, container);
        }

        public static string GetTemplateName(PropertyDescriptor property)
        {
            var displayAttribute = (DisplayAttribute)property.Attributes[typeof(DisplayAttribute)];
            // Description wins over Name: for [Display(Name = "A", Description = "B")] the key is
            // "B", and it is "A" only when GetDescription returns null.
            return displayAttribute == null ? "" : displayAttribute.GetDescription() ?? displayAttribute.GetName();
        }
    }
    
    public class EmptyToDashConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string ?? value?.ToString();
            // Null, empty and whitespace-only text all become an en dash, while other values pass
            // through ToString, so the number 0 shows as "0".
            return string.IsNullOrWhiteSpace(text) ? "–" : text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
    
/// <summary>
/// Each XAML use yields a fresh instance through ProvideValue, so every binding keeps its own typed
/// text and error message instead of sharing them.
/// </summary>
public class TypedNumberConverter : MarkupExtension, IValueConverter
{
    static TypedNumberConverter()
    {
        // Runs before the first converter is used, so the TextBox class handlers exist by the time
        // a bound box gets focus.
        TypedNumberInput.EnsureRegistered();
    }

    /// <summary>
    /// The text and parsed value from the last successful ConvertBack, used by Convert at most
    /// once.
    /// </summary>
    private string _typedText;
    private object _typedValue;

    public bool WholeNumber { get; set; }

    /// <summary>
    /// Written by Reject and read by the tooltip converter, which gets this instance as its
    /// converter parameter.
    /// </summary>
    internal string ErrorMessage { get; private set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new TypedNumberConverter { WholeNumber = WholeNumber };

    internal void ForgetTypedText()
    {
        _typedText = null;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The typed text is cleared before the comparison, so it survives only one call. Example:
        // typing "1." into a double-bound box parses to 1.0, which is stored. When 1.0 comes back
        // here it equals the stored value, so the box keeps "1." instead of being rewritten to
        // "1". Any other value is returned as is for the binding to format.
        string typedText = _typedText;
        _typedText = null;
        return typedText != null && Equals(value, _typedValue) ? typedText : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string text = value as string;
        // This flag only picks the error text; an integral target type rejects "2.5" already at
        // parsing, because ChangeType cannot read it.
        bool wholeNumber = WholeNumber || IsIntegral(targetType);
        object number;
        try
        {
            // Parsing uses the binding's culture, so the accepted decimal separator follows it.
            // Examples of rejected input: "abc" throws FormatException, and "300" for a Byte
            // throws OverflowException.
            number = System.Convert.ChangeType(text, targetType, culture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException
                                              or OverflowException)
        {
            return Reject(wholeNumber);
        }

        // This applies only when WholeNumber is set on a floating-point target: 2.0 is accepted,
        // but 2.5 is rejected with the whole-number message.
        if (WholeNumber && number is double fractional && Math.Floor(fractional) != fractional)
        {
            return Reject(true);
        }

        // Remember the typed text so that the text written back after this update shows
        // what was typed, e.g. "1." instead of "1". It is used only once, and only while
        // the value is still the one converted here.
        _typedText = text;
        _typedValue = number;
        return number;
    }

    private object Reject(bool wholeNumber)
    {
        _typedText = null;
        ErrorMessage = wholeNumber ? "Enter a whole number" : "Enter a number";
        // UnsetValue means no value is passed on, so the source keeps its previous value.
        return DependencyProperty.UnsetValue;
    }

    private static bool IsIntegral(Type type)
    {
        // Only the eight integer type codes count; Decimal, Single and Double fall to false.
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Byte:
            case TypeCode.SByte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
                return true;

            default:
                return false;
        }
    }
}

/// <summary>
/// Keeps the edit state of TextBoxes bound through TypedNumberConverter.
/// </summary>
public static class TypedNumberInput
{
    /// <summary>
    /// Public so that templates can show the state: it is true after a commit and false while the
    /// user is typing.
    /// </summary>
    public static readonly DependencyProperty IsCommittedProperty =
        DependencyProperty.RegisterAttached("IsCommitted", typeof(bool), typeof(TypedNumberInput),
                                            new PropertyMetadata(false));

    public static readonly RoutedEvent EditStateChangedEvent =
        EventManager.RegisterRoutedEvent("EditStateChanged", RoutingStrategy.Bubble,
                                         typeof(RoutedEventHandler), typeof(TypedNumberInput));

    /// <summary>
    /// Guards Attach, so the error template and tooltip binding are set once per TextBox.
    /// </summary>
    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached("IsAttached", typeof(bool), typeof(TypedNumberInput),
                                            new PropertyMetadata(false));

    /// <summary>
    /// Makes EnsureRegistered idempotent, because class handlers added twice would each run.
    /// </summary>
    private static bool _registered;

    public static bool GetIsCommitted(DependencyObject element)
        => (bool)element.GetValue(IsCommittedProperty);

    public static void SetIsCommitted(DependencyObject element, bool value)
        => element.SetValue(IsCommittedProperty, value);

    // True while the TextBox has the keyboard focus and what was typed has not been
    // committed yet.
    public static bool IsEditing(TextBox box) => box.IsKeyboardFocused && !GetIsCommitted(box);

    internal static void EnsureRegistered()
    {
        if (_registered)
        {
            return;
        }
        _registered = true;

        // Class handlers fire for every TextBox in the application.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent,
                                          (KeyboardFocusChangedEventHandler)OnGotKeyboardFocus);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent,
                                          (KeyboardFocusChangedEventHandler)OnLostKeyboardFocus);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent,
                                          (KeyEventHandler)OnKeyDown);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent,
                                          (KeyEventHandler)OnPreviewEdit);
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewTextInputEvent,
                                          (TextCompositionEventHandler)OnPreviewEdit);
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // Keyboard focus events bubble, so the box reacts only when it is itself the new focus,
        // and only if its Text binding uses TypedNumberConverter.
        if (e.NewFocus != box || GetConverter(box, out _) == null)
        {
            return;
        }

        Attach(box);
        if (!Validation.GetHasError(box))
        {
            // While in error, IsCommitted is kept so that the error tooltip stays.
            SetIsCommitted(box, false);
        }
        box.RaiseEvent(new RoutedEventArgs(EditStateChangedEvent, box));
    }

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // Commits only when the box itself loses focus, not when the event bubbles up from an
        // element inside it.
        if (e.OldFocus == box)
        {
            Commit(box);
        }
    }

    // Typing again after a commit marks the TextBox as being edited.
    private static void OnPreviewEdit(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        // Leaves the state alone unless the box is focused, committed, free of errors and bound
        // through TypedNumberConverter; while in error the committed flag stays, so the tooltip
        // remains visible.
        if (!box.IsKeyboardFocused || !GetIsCommitted(box) || Validation.GetHasError(box) ||
            GetConverter(box, out _) == null)
        {
            return;
        }
        SetIsCommitted(box, false);
        box.RaiseEvent(new RoutedEventArgs(EditStateChangedEvent, box));
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit((TextBox)sender);
        }
    }

    private static void Commit(TextBox box)
    {
        TypedNumberConverter converter = GetConverter(box, out BindingExpression binding);
        if (converter == null)
        {
            return;
        }

        // IsDirty means the text has not reached the source yet, for example under a LostFocus
        // trigger; UpdateSource sends it through ConvertBack.
        if (binding.IsDirty)
        {
            binding.UpdateSource();
        }

        if (!Validation.GetHasError(box))
        {
            // Dropping the typed text first lets UpdateTarget show the binding's own formatting,
            // so "1." becomes "1" on commit.
            converter.ForgetTypedText();
            binding.UpdateTarget();

            // Keep the caret at the end of the reformatted text while the TextBox has
            // the keyboard focus.
            if (box.IsKeyboardFocused)
            {
                box.CaretIndex = box.Text.Length;
            }
        }

        // Also set when the commit is refused, so that the error tooltip is shown.
        SetIsCommitted(box, true);
        box.RaiseEvent(new RoutedEventArgs(EditStateChangedEvent, box));
    }

    private static TypedNumberConverter GetConverter(TextBox box, out BindingExpression binding)
    {
        binding = BindingOperations.GetBindingExpression(box, TextBox.TextProperty);
        // A box with no Text binding, or with another converter, gives null, and every handler
        // then ignores it.
        return binding?.ParentBinding.Converter as TypedNumberConverter;
    }

    private static void Attach(TextBox box)
    {
        if ((bool)box.GetValue(IsAttachedProperty))
        {
            return;
        }
        box.SetValue(IsAttachedProperty, true);

        // Throws when no resource named TypedNumberErrorTemplate can be found from the box.
        if (box.TryFindResource("TypedNumberErrorTemplate") is not ControlTemplate template)
        {
            throw new InvalidOperationException(
                "Resources.xaml must define TypedNumberErrorTemplate.");
        }
        Validation.SetErrorTemplate(box, template);

        // Tooltip is recomputed whenever HasError or IsCommitted changes; the box's own
        // TypedNumberConverter is passed as the parameter so its ErrorMessage can be read.
        var tooltip = new MultiBinding
                      {
                          Converter = ErrorToolTipConverter.Instance,
                          ConverterParameter = GetConverter(box, out _)
                      };
        tooltip.Bindings.Add(new Binding
                             {
                                 Path = new PropertyPath(Validation.HasErrorProperty),
                                 RelativeSource = RelativeSource.Self
                             });
        tooltip.Bindings.Add(new Binding
                             {
                                 Path = new PropertyPath(IsCommittedProperty),
                                 RelativeSource = RelativeSource.Self
                             });
        box.SetBinding(FrameworkElement.ToolTipProperty, tooltip);
    }

    // Gives the error message as the tooltip once a value in error has been committed.
    private sealed class ErrorToolTipConverter : IMultiValueConverter
    {
        public static readonly ErrorToolTipConverter Instance = new ErrorToolTipConverter();

        public object Convert(object[] values, Type targetType, object parameter,
                              CultureInfo culture)
        {
            object hasError = values[0];
            // Both inputs must be true: with HasError true and IsCommitted false the result is
            // null, so no tooltip appears while typing.
            bool shown = hasError is bool h && h && values[1] is bool committed && committed;
            return shown ? ((TypedNumberConverter)parameter).ErrorMessage : null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    CultureInfo culture) => throw new NotSupportedException();
    }
}
}
