/*
 * Request message that writes a property, carrying the property id in the Index slot and the new
 * value as bytes appended after the RequestObject fields. Each construction makes a new operation
 * id, and a null value is stored as given.
 */
using System;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class SetProperty : RequestObject
	{
		private Byte[] _value;

		public SetProperty()
			: base(ObjectType.SetProperty, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
			this._value = new byte[0];
		}

		public SetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, Byte[] value)
			: base(ObjectType.SetProperty, Guid.NewGuid(), serviceId, interfaceId, propertyId)
		{
			this._value = value;
		}

		public Byte[] Value
		{
			get
			{
				return this._value;
			}
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<byte[]>(stream, this._value);
		}

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			this._value = Serialize.ValueFromStream<byte[]>(stream);
		}
	}
}
