// Stands in for Caliburn.Micro 3: Conductor<T>.Collection.OneActive.
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>
    /// Conductors of items of type T.
    /// </summary>
    public static class Conductor<T>
        where T : class
    {
        /// <summary>
        /// Conductors that hold a collection of items.
        /// </summary>
        public static class Collection
        {
            /// <summary>
            /// Holds many items with one of them active: activating an item deactivates the one
            /// before, adds it to Items when missing and activates it while the conductor is active.
            /// </summary>
            public class OneActive : Screen
            {
                private readonly BindableCollection<T> _items = new BindableCollection<T>();
                private T _activeItem;

                public IObservableCollection<T> Items
                {
                    get { return _items; }
                }

                public T ActiveItem
                {
                    get { return _activeItem; }
                    private set
                    {
                        _activeItem = value;
                        NotifyOfPropertyChange(nameof(ActiveItem));
                    }
                }

                public virtual void ActivateItem(T item)
                {
                    if (item != null && ReferenceEquals(item, ActiveItem))
                    {
                        if (IsActive)
                        {
                            (item as IActivate)?.Activate();
                        }
                        return;
                    }

                    (ActiveItem as IDeactivate)?.Deactivate(false);
                    if (item != null && !_items.Contains(item))
                    {
                        _items.Add(item);
                    }
                    ActiveItem = item;
                    if (IsActive)
                    {
                        (item as IActivate)?.Activate();
                    }
                }

                protected override void OnActivate()
                {
                    (ActiveItem as IActivate)?.Activate();
                }

                protected override void OnDeactivate(bool close)
                {
                    if (close)
                    {
                        foreach (IDeactivate item in _items.OfType<IDeactivate>().ToList())
                        {
                            item.Deactivate(true);
                        }
                        _items.Clear();
                    }
                    else
                    {
                        (ActiveItem as IDeactivate)?.Deactivate(false);
                    }
                }
            }
        }
    }
}
