/*
 * Request message that raises an event, carrying its arguments as a list of byte arrays. The
 * argument list is written right after the RequestObject fields, so FromStream and ToStream must
 * keep the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class EventRaise : RequestObject
	{
		private List<Byte[]> _args;

		public EventRaise()
			: base(ObjectType.EventRaise, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
			this._args = new List<byte[]>();
		}

		public EventRaise(Guid serviceId, Guid interfaceId, Int32 methodId, List<Byte[]> args)
			: base(ObjectType.EventRaise, Guid.NewGuid(), serviceId, interfaceId, methodId)
		{
			this._args = args;
			// A null argument list is replaced by an empty one, so Args does not return null after
			// construction.
			if (this._args == null)
			{
				this._args = new List<byte[]>();
			}
		}

		#region Properties

		public List<Byte[]> Args
		{
			get
			{
				return this._args;
			}
		}

		#endregion

		#region ISerializable Members

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			this._args = Serialize.ValueFromStream<List<Byte[]>>(stream);
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<List<Byte[]>>(stream, this._args);
		}

		#endregion
	}
}
