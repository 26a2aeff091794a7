using System;

namespace Styx.Logging
{
    /// <summary>
    /// Event writer.
    /// </summary>
    internal delegate void WriteHandler(Severity severity, Category category, string component, string message, string extendedInfo, string stack, int threadId);

    /// <summary>
    /// Ordered by rising importance, from None 0 to Error 5, so levels can be compared numerically
    /// as thresholds.
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// No severity.
        /// </summary>
        None = 0,

        /// <summary>
        /// Trace information.
        /// </summary>
        /// <remarks>Usually used to trace object's state, functions calls, object creations/destructions. This level related to abstract level too.</remarks>
        Trace = 1,

        /// <summary>
        /// Debug information.
        /// </summary>
        /// <remarks>Information for tracing and debugging. Usually used with data exchange between layers. More abstract than trace.</remarks>
        Debug = 2,

        /// <summary>
        /// Informational messages.
        /// </summary>
        /// <remarks>Information, that is important from user perspective.</remarks>
        Information = 3,

        /// <summary>
        /// Warning messages.
        /// </summary>
        /// <remarks>Not an error, but maybe some actions must be taken, or functionality might be changed, etc.</remarks>
        Warning = 4,

        /// <summary>
        /// Error messages.
        /// </summary>
        /// <remarks>Any functional errors related to unexpected behavior. Programming errors should be logged as trace or debug with exception category.</remarks>
        Error = 5,

        /// <summary>
        /// Critical errors.
        /// </summary>
        /// <remarks>Errors after which the component can't go on working.</remarks>
        Critical = 6,

        /// <summary>
        /// Events.
        /// </summary>
        /// <remarks>Notable events of a component's life, e.g. a connection accepted or closed.</remarks>
        Event = 7,
    }

    /// <summary>
    /// Unspecified is 0; the other values follow in declaration order, so inserting a member shifts
    /// every later number.
    /// </summary>
    public enum Category
    {
        /// <summary>
        /// When nothing is known about category.
        /// </summary>
        Unspecified = 0,

        /// <summary>
        /// Any internal functionality of service.
        /// </summary>
        Internal,

        /// <summary>
        /// TCP, UDP, IP, ICMP, etc.
        /// </summary>
        Network,

        /// <summary>
        /// MPLS, LDP, RSVP, DiffServ, VPN, IntServ, etc.
        /// </summary>
        Communication,

        /// <summary>
        /// Data model.
        /// </summary>
        Data,

        /// <summary>
        /// Validation execution.
        /// </summary>
        Validation,

        /// <summary>
        /// State transitions, i.e. startup, shutdown, etc.
        /// </summary>
        State,

        /// <summary>
        /// Security or permission logs.
        /// </summary>
        Security,

        /// <summary>
        /// Event propagation.
        /// </summary>
        Event,

        /// <summary>
        /// Function call.
        /// </summary>
        FunctionCall,

        /// <summary>
        /// Property set.
        /// </summary>
        PropertySet,

        /// <summary>
        /// Property get.
        /// </summary>
        PropertyGet,

        /// <summary>
        /// Exceptions.
        /// </summary>
        Exception,

        /// <summary>
        /// Configuration.
        /// </summary>
        Configuration,

        /// <summary>
        /// Entity compatibility.
        /// </summary>
        Compatibility,

        /// <summary>
        /// Application.
        /// </summary>
        Application,

        /// <summary>
        /// Channels.
        /// </summary>
        Channel,

        /// <summary>
        /// Anything else.
        /// </summary>
        Other,

        /// <summary>
        /// Sessions.
        /// </summary>
        Session,

        /// <summary>
        /// System.
        /// </summary>
        System
    }

    /// <summary>
    /// Provides interface for log consumer.
    /// </summary>
    public interface ILogProvider
    {
        /// <summary>
        /// Writes event to log.
        /// </summary>
        /// <param name="severity">Event severity.</param>
        /// <param name="category">Event category.</param>
        /// <param name="component">Component name.</param>
        /// <param name="message">Event message.</param>
        /// <param name="extendedInfo">Extended event information.</param>
        /// <param name="stack">Stack fragment.</param>
        /// <param name="threadId">Thread ID or 0, when no any specific thread.</param>
        void Write(Severity severity, Category category, string component, string message, string extendedInfo, string stack, int threadId);
    }

    /// <summary>
    /// Component-facing logger; tracers read IsEnabled once at creation and skip all writes when it
    /// is false.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Determines whether logging is enabled for this logger.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Writes log message.
        /// </summary>
        /// <param name="severity">Message severity.</param>
        /// <param name="category">Message category.</param>
        /// <param name="message">Message.</param>
        void Write(Severity severity, Category category, string message);

        /// <summary>
        /// Writes log message.
        /// </summary>
        /// <param name="severity">Message severity.</param>
        /// <param name="category">Message category.</param>
        /// <param name="message">Message.</param>
        /// <param name="extendedInfo">Extended log information.</param>
        void Write(Severity severity, Category category, string message, string extendedInfo);
    }

    /// <summary>
    /// Provides interface for enabling and disabling logging state.
    /// </summary>
    public interface ILoggingState
    {
        /// <summary>
        /// Determines whether logging is enabled in current thread.
        /// </summary>
        bool IsLoggingEnabled { get; set; }
    }
}
