/*
 * Request message for invoking a member by service, interface and index, carrying serialized
 * arguments and an asynchronous flag. ToStream appends the flag and then the argument list after
 * the RequestObject fields, and FromStream reads them back in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class MethodCall : RequestObject
	{
		private Boolean _isAsynchronous;
		private List<Byte[]> _args;
		
		public MethodCall()
			: base(ObjectType.MethodCall, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
			// Calls start out synchronous; IsAsynchronous has to be set explicitly.
			this._isAsynchronous = false;
			this._args = new List<byte[]>();
		}

		public MethodCall(Guid serviceId, Guid interfaceId, Int32 methodId, List<Byte[]> args)
			: base(ObjectType.MethodCall, Guid.NewGuid(), serviceId, interfaceId, methodId)
		{
			this._isAsynchronous = false;
			this._args = args;
			// A null argument list becomes an empty list, so Args is not null after construction.
			if (this._args == null)
			{
				this._args = new List<byte[]>();
			}
		}

		#region Properties

		public Boolean IsAsynchronous
		{
			get
			{
				return this._isAsynchronous;
			}
			set
			{
				this._isAsynchronous = value;
			}
		}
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
			this._isAsynchronous = Serialize.ValueFromStream<Boolean>(stream);
			this._args = Serialize.ValueFromStream<List<Byte[]>>(stream);
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<Boolean>(stream, this._isAsynchronous);
			Serialize.ValueToStream<List<Byte[]>>(stream, this._args);
		}

		#endregion
	}
}
