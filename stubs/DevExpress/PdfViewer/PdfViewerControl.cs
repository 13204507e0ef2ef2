// Plain stand-in for the DevExpress WPF PDF viewer. It opens and shows no document: it keeps the
// document source and zoom set on it, reports no pages, and cannot print.
using System;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Pdf;

namespace DevExpress.Xpf.PdfViewer
{
    public class PdfViewerControl : Control
    {
        public static readonly DependencyProperty DocumentSourceProperty =
            DependencyProperty.Register(nameof(DocumentSource), typeof(object), typeof(PdfViewerControl));

        public static readonly DependencyProperty ZoomFactorProperty =
            DependencyProperty.Register(nameof(ZoomFactor), typeof(double), typeof(PdfViewerControl),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty CommandBarStyleProperty =
            DependencyProperty.Register(nameof(CommandBarStyle), typeof(CommandBarStyle), typeof(PdfViewerControl));

        public static readonly RoutedEvent DocumentLoadedEvent =
            EventManager.RegisterRoutedEvent(nameof(DocumentLoaded), RoutingStrategy.Direct,
                typeof(RoutedEventHandler), typeof(PdfViewerControl));

        public event RoutedEventHandler DocumentLoaded
        {
            add => AddHandler(DocumentLoadedEvent, value);
            remove => RemoveHandler(DocumentLoadedEvent, value);
        }

        public event PopupMenuShowingEventHandler PopupMenuShowing;

        public object DocumentSource
        {
            get => GetValue(DocumentSourceProperty);
            set => SetValue(DocumentSourceProperty, value);
        }

        public double ZoomFactor
        {
            get => (double)GetValue(ZoomFactorProperty);
            set => SetValue(ZoomFactorProperty, value);
        }

        public CommandBarStyle CommandBarStyle
        {
            get => (CommandBarStyle)GetValue(CommandBarStyleProperty);
            set => SetValue(CommandBarStyleProperty, value);
        }

        /// <summary>
        /// No document is ever loaded, so there are no pages.
        /// </summary>
        public int PageCount => 0;

        public void Print(PdfPrinterSettings printerSettings, bool showPrintStatus)
        {
            throw new NotSupportedException("The PDF viewer stand-in cannot print.");
        }
    }

    public enum CommandBarStyle
    {
        None
    }

    public delegate void PopupMenuShowingEventHandler(DependencyObject sender, PopupMenuShowingEventArgs e);

    public class PopupMenuShowingEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a handler to keep the menu closed.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
