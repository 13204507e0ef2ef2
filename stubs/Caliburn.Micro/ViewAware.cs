// Stands in for Caliburn.Micro 3: IViewAware and ViewAware.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    /// <summary>
    /// A model that is told about the views shown for it.
    /// </summary>
    public interface IViewAware
    {
        void AttachView(object view, object context = null);

        object GetView(object context = null);
    }

    /// <summary>
    /// Keeps the views attached to it, one per context, until a window view closes.
    /// </summary>
    public class ViewAware : PropertyChangedBase, IViewAware
    {
        private static readonly object _defaultContext = new object();
        private readonly Dictionary<object, object> _views = new Dictionary<object, object>();

        public virtual void AttachView(object view, object context = null)
        {
            _views[context ?? _defaultContext] = view;
            OnViewAttached(view, context);
            WpfViews.WatchView(this, view, context);
        }

        /// <summary>
        /// The view attached for the context, or null (also after a window view has closed).
        /// </summary>
        public virtual object GetView(object context = null)
        {
            _views.TryGetValue(context ?? _defaultContext, out object view);
            return view;
        }

        /// <summary>
        /// Called when a view is attached.
        /// </summary>
        protected virtual void OnViewAttached(object view, object context)
        {
        }

        /// <summary>
        /// Called when an attached view has loaded.
        /// </summary>
        protected virtual void OnViewLoaded(object view)
        {
        }

        internal void RaiseViewLoaded(object view)
        {
            OnViewLoaded(view);
        }

        internal void DetachView(object view, object context)
        {
            object key = context ?? _defaultContext;
            if (_views.TryGetValue(key, out object current) && ReferenceEquals(current, view))
            {
                _views.Remove(key);
            }
        }
    }
}
