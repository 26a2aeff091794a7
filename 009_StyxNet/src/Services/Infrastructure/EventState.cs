using System.Collections.Generic;

namespace Styx.Net.Services.Infrastructure {
    /// <summary>
	/// Give an info about current iteration of async event invocation.
	/// </summary>
    internal sealed class EventState {
        /// <summary>
        /// Fixed at construction; the event is delivered to this session only.
        /// </summary>
        private readonly Session _session;
        /// <summary>
        /// The list is held by reference, not copied, so later changes by the caller show through
        /// Args.
        /// </summary>
        private readonly List<byte[]> _args;

        /// <param name="session"> <see cref="Session"/> to which is created packet. </param>
        /// <param name="args">List of event arguments (serialized value not deserialized to particular type yet)</param>
        public EventState(Session session, List<byte[]> args) {
            // Neither argument is checked for null.
            _session = session;
            _args = args;
        }
        /// <summary>
        /// Session to which events are being sent.
        /// </summary>
        public Session Session {
			// This session is the one that receives the event.
			get { return _session; }
        }
		/// <summary>
		/// Arguments to this event, which are transferring over the network.
		/// </summary>
		public List<byte[]> Args {
			// Holds the arguments still serialized, one byte array per argument, and not yet
			// deserialized to their types.
			get {return _args;}
		}
    }
}
