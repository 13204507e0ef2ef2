// Stands in for Caliburn.Micro 3: IHandle, IHandle<T>, IEventAggregator, EventAggregator and PublishOnUIThread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caliburn.Micro
{
    /// <summary>
    /// Marks a subscriber of the event aggregator.
    /// </summary>
    public interface IHandle
    {
    }

    /// <summary>
    /// Handles messages of type TMessage (and of types derived from it).
    /// </summary>
    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    /// <summary>
    /// Delivers published messages to the subscribers that handle them.
    /// </summary>
    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        /// <summary>
        /// Publishes the message; marshal runs the delivery (for example on the UI thread).
        /// </summary>
        void Publish(object message, Action<Action> marshal);
    }

    /// <summary>
    /// Publishing forms of the event aggregator.
    /// </summary>
    public static class EventAggregatorExtensions
    {
        /// <summary>
        /// Delivers the message on the UI thread (see Execute.OnUIThread) and returns when all
        /// handlers have run.
        /// </summary>
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.OnUIThread);
        }
    }

    /// <summary>
    /// Holds its subscribers weakly and calls, for each message, every IHandle&lt;T&gt;.Handle
    /// of every live subscriber whose T the message is.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private static readonly MethodInfo _invokeMethod =
            typeof(EventAggregator).GetMethod(nameof(InvokeHandler), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly Dictionary<Type, Action<object, object>> _invokers = new Dictionary<Type, Action<object, object>>();

        private readonly List<WeakReference> _subscribers = new List<WeakReference>();

        public virtual void Subscribe(object subscriber)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }
            lock (_subscribers)
            {
                if (_subscribers.Any(reference => ReferenceEquals(reference.Target, subscriber)))
                {
                    return;
                }
                _subscribers.Add(new WeakReference(subscriber));
            }
        }

        public virtual void Unsubscribe(object subscriber)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }
            lock (_subscribers)
            {
                _subscribers.RemoveAll(reference => ReferenceEquals(reference.Target, subscriber));
            }
        }

        public virtual void Publish(object message, Action<Action> marshal)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            if (marshal == null)
            {
                throw new ArgumentNullException(nameof(marshal));
            }

            List<object> targets;
            lock (_subscribers)
            {
                _subscribers.RemoveAll(reference => !reference.IsAlive);
                targets = _subscribers.Select(reference => reference.Target).Where(target => target != null).ToList();
            }

            Type messageType = message.GetType();
            marshal(() =>
            {
                foreach (object target in targets)
                {
                    foreach (Type handledType in HandledTypes(target.GetType()))
                    {
                        if (handledType.IsAssignableFrom(messageType))
                        {
                            GetInvoker(handledType)(target, message);
                        }
                    }
                }
            });
        }

        private static IEnumerable<Type> HandledTypes(Type subscriberType)
        {
            return subscriberType.GetInterfaces()
                .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IHandle<>))
                .Select(type => type.GetGenericArguments()[0]);
        }

        private static Action<object, object> GetInvoker(Type handledType)
        {
            lock (_invokers)
            {
                if (!_invokers.TryGetValue(handledType, out Action<object, object> invoker))
                {
                    invoker = (Action<object, object>)_invokeMethod.MakeGenericMethod(handledType)
                        .CreateDelegate(typeof(Action<object, object>));
                    _invokers.Add(handledType, invoker);
                }
                return invoker;
            }
        }

        private static void InvokeHandler<TMessage>(object subscriber, object message)
        {
            ((IHandle<TMessage>)subscriber).Handle((TMessage)message);
        }
    }
}
