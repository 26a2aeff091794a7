/*
 * Data-free marker attribute, placed at most once on a method.
 */
using System;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    public sealed class TestCleanupAttribute : Attribute
    {
        public TestCleanupAttribute()
        {

        }
    }
}
