/*
 * Empty marker attribute for methods, which cannot be repeated.
 */
using System;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TestMethodAttribute : Attribute
    {
        public TestMethodAttribute()
        {

        }
    }
}
