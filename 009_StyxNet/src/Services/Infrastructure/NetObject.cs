/*
 * Abstract base of all messages, holding a message kind together with operation, service and
 * interface Guids and an integer index. ToStream writes the operation id, service id, interface id
 * and then the index, and FromStream reads them in that order; subclasses call the base first and
 * then append their own fields. The kind is readonly and never serialized here, so it is fixed
 * when the object is constructed, before FromStream runs.
 */
using System;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal abstract class NetObject : ISerializable
	{
		private readonly ObjectType _type;
		private Guid _serviceId;
		private Guid _operationId;
		private Guid _interfaceId;
		private int _index;

		/// <summary>
		/// Defaults to Guid.Empty for every id and -1 for the index.
		/// </summary>
		protected NetObject(ObjectType type)
			: this(type, Guid.Empty, Guid.Empty, Guid.Empty, -1)
		{
		}

		/// <summary>
		/// Note the parameter order: the operation id comes before the service id.
		/// </summary>
		protected NetObject(ObjectType type, Guid operationId, Guid serviceId, Guid interfaceId, int index)
		{
			this._type = type;
			this._operationId = operationId;
			this._serviceId = serviceId;
			this._interfaceId = interfaceId;
			this._index = index;
		}

		public ObjectType Type
		{
			get
			{
				return this._type;
			}
		}

		public Guid ServiceId
		{
			get
			{
				return this._serviceId;
			}
		}

		public Guid OperationId
		{
			get
			{
				return this._operationId;
			}
		}

		/// <summary>
		/// InterfaceId and Index can be set from outside, while the operation and service ids
		/// change only through FromStream.
		/// </summary>
		public Guid InterfaceId
		{
			get
			{
				return this._interfaceId;
			}
			set
			{
				this._interfaceId = value;
			}
		}

		public int Index
		{
			get
			{
				return this._index;
			}
			set
			{
				this._index = value;
			}
		}

		#region ISerializable Members

		public virtual void FromStream(Stream stream)
		{
			this._operationId = Serialize.ValueFromStream<Guid>(stream);
			this._serviceId = Serialize.ValueFromStream<Guid>(stream);
			this._interfaceId = Serialize.ValueFromStream<Guid>(stream);
			this._index = Serialize.ValueFromStream<Int32>(stream);
		}

		public virtual void ToStream(Stream stream)
		{
			Serialize.ValueToStream<Guid>(stream, this._operationId);
			Serialize.ValueToStream<Guid>(stream, this._serviceId);
			Serialize.ValueToStream<Guid>(stream, this._interfaceId);
			Serialize.ValueToStream<Int32>(stream, this._index);
		}

		#endregion
	}
}
