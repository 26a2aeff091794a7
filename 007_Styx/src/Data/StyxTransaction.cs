using System;

namespace Styx.Data
{
    /// <summary>
    /// Disposing without calling Commit is the path that does not commit.
    /// </summary>
    public abstract class StyxTransaction : IDisposable
    {
        public abstract void Dispose();

        /// <summary>
        /// Signal transaction for commit.
        /// </summary>
        public abstract void Commit();
    }
}
