// Stand-in for the DragDrop attached properties of the GongSolutions.Wpf.DragDrop library, which
// is not available here. IsDragSource and IsDropTarget hand an element's drag and drop (WPF drag
// events) to the element's DataContext.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using GongSolutions.Wpf.DragDrop.Utilities;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";

        private static Point? _dragStart;
        private static object _dragItem;
        private static IDropInfo _lastDrop;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewDragEnter -= OnDragEnter;
            element.PreviewDragOver -= OnDragOver;
            element.PreviewDragLeave -= OnDragLeave;
            element.PreviewDrop -= OnDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += OnDragEnter;
                element.PreviewDragOver += OnDragOver;
                element.PreviewDragLeave += OnDragLeave;
                element.PreviewDrop += OnDrop;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = (FrameworkElement)sender;
            _dragItem = element.GetItemUnder(e.OriginalSource);
            _dragStart = _dragItem == null ? null : e.GetPosition(element);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var element = (FrameworkElement)sender;
            if (_dragStart == null || e.LeftButton != MouseButtonState.Pressed)
            {
                _dragStart = null;
                return;
            }

            Vector moved = e.GetPosition(element) - _dragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            _dragStart = null;
            // Only the element's DataContext can start a drag here. When it is no IDragSource,
            // nothing is dragged, whereas the library also reads a DragHandler attached property
            // and otherwise falls back to its default drag handler.
            IDragSource handler = element.DataContext as IDragSource;
            var dragInfo = new DragInfo(_dragItem);
            if (handler == null || !handler.CanStartDrag(dragInfo))
                return;

            handler.StartDrag(dragInfo);
            if (dragInfo.Effects == DragDropEffects.None || dragInfo.Data == null)
                return;

            _lastDrop = null;
            try
            {
                DragDropEffects result = System.Windows.DragDrop.DoDragDrop(element, new DataObject(DataFormat, dragInfo.Data), dragInfo.Effects);
                if (result == DragDropEffects.None)
                    handler.DragCancelled();
                else
                    handler.Dropped(_lastDrop);
                handler.DragDropOperationFinished(result, dragInfo);
            }
            catch (Exception exception)
            {
                if (!handler.TryCatchOccurredException(exception))
                    throw;
            }
        }

        /// <summary>
        /// The element's DataContext is the only drop handler in this stub. When it is no
        /// IDropTarget, the drag events pass on unhandled, whereas the library also honours a
        /// DropHandler attached property and falls back to its default drop handler.
        /// </summary>
        private static IDropTarget DropHandlerOf(object sender)
        {
            var element = (FrameworkElement)sender;
            return element.DataContext as IDropTarget;
        }

        private static DropInfo MakeDropInfo(object sender, DragEventArgs e)
        {
            object data = e.Data.GetDataPresent(DataFormat) ? e.Data.GetData(DataFormat) : e.Data;
            return new DropInfo(data, ((FrameworkElement)sender).GetItemUnder(e.OriginalSource));
        }

        private static void OnDragEnter(object sender, DragEventArgs e)
        {
            IDropTarget handler = DropHandlerOf(sender);
            if (handler == null)
                return;

            DropInfo dropInfo = MakeDropInfo(sender, e);
            handler.DragEnter(dropInfo);
            handler.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void OnDragOver(object sender, DragEventArgs e)
        {
            IDropTarget handler = DropHandlerOf(sender);
            if (handler == null)
                return;

            DropInfo dropInfo = MakeDropInfo(sender, e);
            handler.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void OnDragLeave(object sender, DragEventArgs e)
        {
            IDropTarget handler = DropHandlerOf(sender);
            if (handler == null)
                return;

            handler.DragLeave(MakeDropInfo(sender, e));
            e.Handled = true;
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            IDropTarget handler = DropHandlerOf(sender);
            if (handler == null)
                return;

            DropInfo dropInfo = MakeDropInfo(sender, e);
            handler.DragOver(dropInfo);
            if (dropInfo.Effects != DragDropEffects.None)
            {
                handler.Drop(dropInfo);
                _lastDrop = dropInfo;
            }
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private sealed class DragInfo : IDragInfo
        {
            public DragInfo(object sourceItem)
            {
                SourceItem = sourceItem;
            }

            public object SourceItem { get; }

            public object Data { get; set; }

            public DragDropEffects Effects { get; set; }
        }

        private sealed class DropInfo : IDropInfo
        {
            public DropInfo(object data, object targetItem)
            {
                Data = data;
                TargetItem = targetItem;
            }

            public object Data { get; }

            public object TargetItem { get; }

            public DragDropEffects Effects { get; set; }
        }
    }
}
