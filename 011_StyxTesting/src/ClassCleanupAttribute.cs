/*
 * Marker attribute with no data, allowed once per method.
 */
using System;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    public sealed class ClassCleanupAttribute : Attribute
    {
        public ClassCleanupAttribute()
        {

        }
    }
}
