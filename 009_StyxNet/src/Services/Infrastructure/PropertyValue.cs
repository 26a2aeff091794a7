/*
 * Reply to a GetProperty request with the property's serialized value. It copies the request's ids
 * and index so the reply can be matched, and the value bytes follow the NetObject header in the
 * stream.
 */
using System;
using System.Linq;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class PropertyValue : AnswerObject
	{
		private Byte[] _value;

		/// <summary>
		/// The parameterless form gets a fresh operation id, which is replaced when FromStream
		/// runs.
		/// </summary>
		public PropertyValue()
			: base(ObjectType.PropertyValue, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
			this._value = new byte[0];
		}

		public PropertyValue(GetProperty property, Byte[] value)
			: base(ObjectType.PropertyValue, property.OperationId, property.ServiceId, property.InterfaceId, property.Index)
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
			Serialize.ValueToStream<Byte[]>(stream, this._value);
		}

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			this._value = Serialize.ValueFromStream<Byte[]>(stream);
		}
	}
}
