using System;

namespace Styx.Net
{
    /// <summary>
    /// An exception raised on the other side of a connection; StackTrace is the remote one.
    /// </summary>
    public class RemoteException : Exception
    {
        private readonly string _stackTrace;

        public RemoteException(string message, string stackTrace)
            : base(message)
        {
            _stackTrace = stackTrace;
        }

        public override string StackTrace
        {
            get { return _stackTrace; }
        }
    }
}
