/*
 * Marker attribute, carrying no data, that can be applied only to methods.
 */
using System;

namespace Styx.Net
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OneWayCallAttribute : Attribute
    {
        public OneWayCallAttribute()
        {

        }
    }
}
