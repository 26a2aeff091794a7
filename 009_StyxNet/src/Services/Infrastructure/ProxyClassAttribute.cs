using System;

namespace Styx.Net.Services.Infrastructure {
    /// <summary>
    /// Defines custom proxy which implements requested interface.
    /// </summary>
    /// <remarks>Class to which this attribute is applied to must implement interface for which proxy will be created.</remarks>
    /// <example>
    /// <code>
    /// // Simple interface.
    /// public interface ITest {
    ///     void Test();
    /// }
    /// 
    /// // Service class which provide ITest interface.
    /// public class TestService : ITest {
    ///     void ITest.Test() {
    ///     }
    /// }
    /// 
    /// // Custom proxy class.
    /// [ProxyClass]
    /// public class TestProxy : ITest {
    ///     public void Test() {
    ///         // Do something.
    ///     }
    /// }
    /// </code>
    /// </example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ProxyClassAttribute : Attribute {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ProxyClassAttribute() {
        }
    }
}
