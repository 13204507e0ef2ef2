/*
 * Hands out getters for a named property that take and return `object`. Each getter is built once
 * per type and property name and kept in a concurrent dictionary. A getter is either a compiled
 * expression that calls the property's public instance getter, or a reflection fallback through
 * `PropertyInfo.GetValue`.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Caches compiled property getters so callers avoid repeated reflection.
    /// Each getter is compiled once into a managed delegate and reused.
    /// </summary>
    static class PropertyAccessorCache
    {
        /// <summary>
        /// Keyed by type and property name. A null from `BuildAccessor` is stored too, so a missing
        /// property is only looked up once.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), Func<object, object>> Accessors =
            new ConcurrentDictionary<(Type, string), Func<object, object>>();

        public static Func<object, object> GetAccessor(Type type, string propertyName)
        {
            // Null or blank input returns null without touching the cache.
            if (type == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            // Under contention `GetOrAdd` may run the factory more than once, but only one result
            // is kept for each key.
            return Accessors.GetOrAdd((type, propertyName), key => BuildAccessor(key.Item1, key.Item2));
        }

        private static Func<object, object> BuildAccessor(Type type, string propertyName)
        {
            var property = type.GetProperty(propertyName);
            if (property == null)
            {
                return null;
            }

            var getMethod = property.GetGetMethod(false);
            // Getters that are not public, are static, or take index parameters are not compiled,
            // and reflection is used instead.
            if (getMethod == null || getMethod.IsStatic || getMethod.GetParameters().Length > 0)
            {
                return instance => property.GetValue(instance, null);
            }

            var instanceParameter = Expression.Parameter(typeof(object), "instance");
            // The instance is cast to the property's declaring type, so the getter call is valid
            // for inherited properties.
            var typed = Expression.Convert(instanceParameter, property.DeclaringType ?? type);
            var call = Expression.Call(typed, getMethod);
            // Boxes value-type results so every getter has the same `object` return type.
            var body = Expression.Convert(call, typeof(object));

            return Expression.Lambda<Func<object, object>>(body, instanceParameter).Compile();
        }
    }
}
