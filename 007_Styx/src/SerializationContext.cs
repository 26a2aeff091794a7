using System;
using System.Text;

namespace Styx
{
    /// <summary>
    /// Settings that Serialize follows: byte order, null values, string encoding and uuid form.
    /// </summary>
    /// <remarks>
    /// Current is the innermost <see cref="SerializationScope"/> of the calling thread, or the
    /// default context, which the serialization configuration section sets.
    /// </remarks>
    public sealed class SerializationContext
    {
        private static SerializationContext _default = new SerializationContext(ByteOrder.LittleEndian, true, Encoding.UTF8, UuidForm.Microsoft);

        [ThreadStatic]
        private static SerializationContext _scoped;

        private readonly ByteOrder _byteOrder;
        private readonly bool _allowNullValues;
        private readonly Encoding _encoding;
        private readonly UuidForm _uuidForm;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SerializationContext(ByteOrder byteOrder, bool allowNullValues, Encoding encoding, UuidForm uuidForm)
        {
            _byteOrder = byteOrder;
            _allowNullValues = allowNullValues;
            _encoding = encoding;
            _uuidForm = uuidForm;
        }

        /// <summary>
        /// Gets the context in force on the calling thread; never null.
        /// </summary>
        public static SerializationContext Current
        {
            get { return _scoped ?? _default; }
        }

        /// <summary>
        /// Gets or sets the context used outside any scope.
        /// </summary>
        public static SerializationContext Default
        {
            get { return _default; }
            set { _default = value; }
        }

        internal static SerializationContext Scoped
        {
            get { return _scoped; }
            set { _scoped = value; }
        }

        public ByteOrder ByteOrder
        {
            get { return _byteOrder; }
        }

        public bool AllowNullValues
        {
            get { return _allowNullValues; }
        }

        public Encoding Encoding
        {
            get { return _encoding; }
        }

        public UuidForm UuidForm
        {
            get { return _uuidForm; }
        }
    }

    /// <summary>
    /// Makes a context current on the calling thread until the scope is disposed.
    /// </summary>
    public sealed class SerializationScope : IDisposable
    {
        private readonly SerializationContext _previous;
        private bool _isDisposed;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="context">Context to use within the scope.</param>
        public SerializationScope(SerializationContext context)
        {
            _previous = SerializationContext.Scoped;
            SerializationContext.Scoped = context;
        }

        /// <summary>
        /// Restores the context that was current before the scope.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            SerializationContext.Scoped = _previous;
        }
    }
}
