/*
 * Empty marker attribute, applied at most once to any method.
 */
using System;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ClassInitializeAttribute : Attribute
    {
        public ClassInitializeAttribute()
        {

        }
    }
}
