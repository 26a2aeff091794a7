using System;
using System.IO;

namespace Styx
{
    /// <summary>
    /// Specifies byte order.
    /// </summary>
    public enum ByteOrder : byte
    {
        /// <summary>
        /// Intel is the same value as LittleEndian; Network and Motorola are the same value as
        /// BigEndian.
        /// </summary>
        LittleEndian = 0x1,
        BigEndian = 0x10,

        Intel = LittleEndian,
        Network = BigEndian,
        Motorola = BigEndian
    }

    /// <summary>
    /// Creates an object with no input.
    /// </summary>
    public interface IFactory<TRet>
    {
        /// <summary>
        /// Materializes object.
        /// </summary>
        /// <returns>Object.</returns>
        TRet Create();
    }

    /// <summary>
    /// Creates an object from the given data.
    /// </summary>
    public interface IFactory<TRet, TData>
    {
        /// <summary>
        /// Materializes object.
        /// </summary>
        /// <param name="data">Data.</param>
        /// <returns>Object.</returns>
        TRet Create(TData data);
    }

    /// <summary>
    /// Handles many types; callers should check IsTypeSupported before using the stream methods.
    /// </summary>
    public interface IGeneralSerializer
    {
        /// <summary>
        /// Determines wether specified type is supported by serializer.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <returns>True when type is supported; false when type is not supported.</returns>
        bool IsTypeSupported(Type type);

        /// <summary>
        /// Serializes object to stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="type">Type.</param>
        /// <param name="value">Value.</param>
        void ValueToStream(Stream stream, Type type, Object value);

        /// <summary>
        /// Deserializes object from stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="type">Type.</param>
        /// <returns>Object.</returns>
        Object ValueFromStream(Stream stream, Type type);
    }

    /// <summary>
    /// Provides interface for any object, that should be managed by StateManager. 
    /// </summary>
    public interface IManageable
    {
        /// <summary>
        /// Gets current state of object.
        /// </summary>
        ObjectState State { get; }

        /// <summary>
        /// Starts this object.
        /// </summary>
        void Start();

        /// <summary>
        /// Pauses this object.
        /// </summary>
        void Pause();

        /// <summary>
        /// Resumes paused object.
        /// </summary>
        void Resume();

        /// <summary>
        /// Stops this object.
        /// </summary>
        void Stop();

        /// <summary>
        /// Occurs just before object starts.
        /// </summary>
        event EventHandler Starting;

        /// <summary>
        /// Occurs just after object starts.
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Occurs just before object pauses.
        /// </summary>
        event EventHandler Pausing;

        /// <summary>
        /// Occurs just after object pauses.
        /// </summary>
        event EventHandler Paused;

        /// <summary>
        /// Occurs just before object resumes.
        /// </summary>
        event EventHandler Resuming;

        /// <summary>
        /// Occurs just after object resumes.
        /// </summary>
        event EventHandler Resumed;

        /// <summary>
        /// Occurs just before object stops.
        /// </summary>
        event EventHandler Stopping;

        /// <summary>
        /// Occurs just after object stops.
        /// </summary>
        event EventHandler Stopped;
    }

    /// <summary>
    /// Provides interface for serializeable objects.
    /// </summary>
    public interface ISerializable
    {
        /// <summary>
        /// Serializes object to stream.
        /// </summary>
        /// <param name="stream">Stream to serialize to.</param>
        void ToStream(Stream stream);

        /// <summary>
        /// Deserializes object from stream.
        /// </summary>
        /// <param name="stream">Stream to deserialize from.</param>
        void FromStream(Stream stream);
    }

    /// <summary>
    /// Handles the single type named by TypeSerializerAttribute on the implementing class.
    /// </summary>
    public interface ITypeSerializer
    {
        /// <summary>
        /// Serializes value to stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="value">Value.</param>
        void ValueToStream(Stream stream, Object value);

        /// <summary>
        /// Deserializes value from stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Value.</returns>
        Object ValueFromStream(Stream stream);
    }

    /// <summary>
    /// Specifies possible manageable object state.
    /// </summary>
    public enum ObjectState : int
    {
        /// <summary>
        /// Object is just created.
        /// </summary>
        JustCreated,
        /// <summary>
        /// Object starting
        /// </summary>
        Starting,
        /// <summary>
        /// Object is working
        /// </summary>
        Working,
        /// <summary>
        /// Object pausing
        /// </summary>
        Pausing,
        /// <summary>
        /// Object paused
        /// </summary>
        Paused,
        /// <summary>
        /// Object resuming
        /// </summary>
        Resuming,
        /// <summary>
        /// Object stopping
        /// </summary>
        Stopping,
        /// <summary>
        /// Object stopped
        /// </summary>
        Stopped
    }

    /// <summary>
    /// Specifies guid id types.
    /// </summary>
    public enum UuidForm : int
    {
        /// <summary>
        /// Selects a GUID layout form.
        /// </summary>
        Microsoft,
        Linux
    }
}
