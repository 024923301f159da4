/*
 * Marker attribute with no data, allowed once per property and not inherited.
 */
namespace Aggregator.Agent.Core.ComponentModel.Attributes {
    using System;

    [AttributeUsage(AttributeTargets.Property, Inherited=false, AllowMultiple=false)]
    public class CacheKeyAttribute : Attribute {}
}
