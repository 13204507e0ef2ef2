/*
 * An attached flag on a grid TableView controls its focused-cell, row and group-row borders. While
 * the flag is set, a mouse press swaps the border templates for an empty one, and any non-modifier
 * key press clears them back to their styled values. Clearing the flag detaches both handlers and
 * restores the borders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;

namespace MelreTec.View
{ 
    /// <summary>
    /// When the control is focused, this adds a border to the cell
    /// edges to make it more clear which cell is current.  It
    /// optionally removes this visual styling when the focus is
    /// changed by mouse, so that users not relying on the keyboard
    /// aren't distracted by the extra formatting.
    /// </summary>
    public static class GridFocusVisual
    {
        public static readonly DependencyProperty KeyboardOnlyProperty =
            DependencyProperty.RegisterAttached(
            "KeyboardOnly",
            typeof(bool),
            typeof(GridFocusVisual),
            new PropertyMetadata(false, OnKeyboardOnlyChanged));
        public static bool GetKeyboardOnly(DependencyObject d)
        {
            return (bool)d.GetValue(KeyboardOnlyProperty);
        }
        public static void SetKeyboardOnly(DependencyObject d, bool value)
        {
            d.SetValue(KeyboardOnlyProperty, value);
        }

        private static void OnKeyboardOnlyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var view = d as TableView;
            if (view == null) return;
            
            // Handlers are removed before being added so that setting the flag to true more than
            // once never attaches them twice.
            view.PreviewMouseDown -= OnPreviewMouseDown;
            view.PreviewKeyDown -= OnPreviewKeyDown;

            if ((bool)e.NewValue)
            {
                view.PreviewMouseDown += OnPreviewMouseDown;
                view.PreviewKeyDown += OnPreviewKeyDown;
            }
            else
            {
                ShowBorders(view);
            }
        }
        
        /// <summary>
        /// One empty template is shared by every view; it draws nothing, which hides the focus
        /// borders.
        /// </summary>
        private static readonly ControlTemplate NoBorder =
            new ControlTemplate();
        private static void OnPreviewMouseDown(
            object sender,
            MouseButtonEventArgs e)
        {
            var view = (TableView)sender;
            view.FocusedCellBorderTemplate = NoBorder;
            view.FocusedRowBorderTemplate = NoBorder;
            view.FocusedGroupRowBorderTemplate = NoBorder;
        }

        private static void OnPreviewKeyDown(
            object sender,
            KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+letter shortcuts still count as keyboard use.
            Key key = e.Key == Key.System
                ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.LeftAlt:
                case Key.RightAlt:
                    // Modifier keys alone, such as Ctrl pressed before a Ctrl+click, do not bring
                    // the borders back.
                    return;
            }

            ShowBorders((TableView)sender);
        }
        private static void ShowBorders(TableView view)
        {
            // ClearValue removes the local NoBorder values so each property falls back to its
            // style or default template.
            view.ClearValue(DataViewBase.FocusedCellBorderTemplateProperty);
            view.ClearValue(TableView.FocusedRowBorderTemplateProperty);
            view.ClearValue(GridViewBase.FocusedGroupRowBorderTemplateProperty);
        }
    }
}
