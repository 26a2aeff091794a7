/*
 * Marker attribute without data, usable once on each method.
 */
using System;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestInitializeAttribute : Attribute
    {
        public TestInitializeAttribute()
        {

        }
    }
}
