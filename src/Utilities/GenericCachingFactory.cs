using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Aggregator.Agent.Core.ComponentModel.Attributes;

namespace Aggregator.Agent.Core.Utilities
{
    /// <summary>
    /// Simple class factory. Object instances are cached after first retrieval
    /// </summary>
    public class GenericCachingFactory<T>
    {
        /// <summary>
        /// Number of items in cache.
        /// </summary>
        public int ItemCount
        {
            get
            {
                return typeCache.Keys.Count;
            }
        }
        /// <summary>
        /// Retrieves item by its key. Returns null if item is not in cache.
        /// </summary>
        public T GetItem(string key)
        {
            if (!typeCache.ContainsKey(key))
            {
                return default(T);
            }

            return typeCache[key];
        }

        /// <summary>
        /// Performs action for all items in cache. 
        /// </summary>
        /// <param name="action"></param>
        public void Foreach(Action<T> action)
        {
            foreach (var key in typeCache.Keys)
            {
                action(typeCache[key]);
            }
        }

        /// <summary>
        /// Adds all command objects found in the assembly. 
        /// </summary>
        /// <param name="assembly"></param>
        public void DiscoverItems(Assembly assembly)
        {
            var cacheType = typeof(T);

            foreach (var eachType in assembly.GetTypes().Where(eachType => cacheType.IsAssignableFrom(eachType) && (!eachType.IsInterface)))
            {
                FindAndAddCommands(eachType);
            }

        }
        /// <summary>
        /// Creates dictionary with key->T pairs. 
        /// </summary>
        readonly Dictionary<string, T> typeCache = new Dictionary<string, T>();

        /// <summary>
        /// Finds fields and properties with CacheKeyAttribute, creates instance of the type, retrieves value of the cached key and adds the object to te cache. 
        /// </summary>
        /// <param name="type"></param>
        void FindAndAddCommands(Type type)
        {
            var cachePropertyName = FindCacheKey(type);

            if (cachePropertyName == null)
            {
                return;
            }

            T item = default(T);

            try
            {
                item = (T) Activator.CreateInstance (type);
            }
            catch
            {
                return;
            }

            var propertyValue = type.GetProperty(cachePropertyName).GetValue(item, null) as string;

            if (propertyValue == null)
            {
                return;
            }

            if (string.IsNullOrEmpty (propertyValue))
            {
                return;
            }

            OnRegisterChecked(propertyValue, item);
        }

        /// <summary>
        /// Finds cache key in the provided type by iterating through fields and properties using .NET reflection
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        string FindCacheKey(Type type)
        {
            var cacheKeyProperties = from each in type.GetProperties() let attrs = each.GetCustomAttributes(typeof (CacheKeyAttribute), false) where attrs.FirstOrDefault() != null select each;

            var cacheKeyProperty = cacheKeyProperties.FirstOrDefault();

            if (cacheKeyProperty != null)
            {
                return cacheKeyProperty.Name;
            }

            return null;
        }

        /// <summary>
        /// Registers command as a cache item. Will not add the item if the key already exists
        /// </summary>
        /// <param name="key"></param>
        /// <param name="item"></param>
        bool OnRegisterChecked (string key, T item)
        {
            if (!typeCache.ContainsKey(key))
            {
                typeCache[key] = item;
                return true;
            }

            return false;
        }
    }
}
