/*
 * Marker attribute, carrying no data, that can be applied only to events.
 */
using System;

namespace Styx.Net
{
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ParallelCallAttribute : Attribute
    {
        public ParallelCallAttribute()
        {

        }
    }
}
