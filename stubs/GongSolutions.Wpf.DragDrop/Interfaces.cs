// Stand-in for the handler interfaces of the GongSolutions.Wpf.DragDrop library, which is not
// available here: what a view model implements to start drags and to take drops.
using System;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// The drag that is about to start: the handler sets Data and Effects.
    /// </summary>
    public interface IDragInfo
    {
        object SourceItem { get; }

        object Data { get; set; }

        DragDropEffects Effects { get; set; }
    }

    /// <summary>
    /// The drag over a drop target: the handler sets Effects to allow or refuse the drop.
    /// </summary>
    public interface IDropInfo
    {
        object Data { get; }

        object TargetItem { get; }

        DragDropEffects Effects { get; set; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);

        bool CanStartDrag(IDragInfo dragInfo);

        void Dropped(IDropInfo dropInfo);

        void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);

        void DragCancelled();

        bool TryCatchOccurredException(Exception exception);
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);

        void DragOver(IDropInfo dropInfo);

        void DragLeave(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }
}
