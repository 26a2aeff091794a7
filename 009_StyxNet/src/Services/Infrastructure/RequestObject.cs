/*
 * Base for request messages that adds a one-way flag, false by default, serialized right after the
 * NetObject header. Each subclass's extra fields therefore come after this flag in the stream.
 */
using System;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal abstract class RequestObject : NetObject
	{
		private bool _oneWay;

		protected RequestObject(ObjectType type)
			: base(type)
		{
			this._oneWay = false;
		}

		protected RequestObject(ObjectType type, Guid operationId, Guid serviceId, Guid interfaceId, int index)
			: base(type, operationId, serviceId, interfaceId, index)
		{
			this._oneWay = false;
		}

		public bool OneWay
		{
			get
			{
				return this._oneWay;
			}
			set
			{
				this._oneWay = value;
			}
		}

		#region ISerializable Members

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			// The flag sits between the header and any subclass fields, and FromStream reads it
			// from that same position.
			Serialize.ValueToStream<bool>(stream, this._oneWay);
		}

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			this._oneWay = Serialize.ValueFromStream<bool>(stream);
		}

		#endregion
	}
}
