/*
 * Empty marker attribute for classes, allowed once on each.
 */
using System;

namespace Styx.Testing

{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class TestClassAttribute : Attribute
    {
        public TestClassAttribute()
        {

        }
    }
}
