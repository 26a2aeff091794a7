/*
 * Reply to a MethodCall or an EventRaise that carries a serialized return value and a list of
 * argument byte arrays. The request-based constructors copy the operation, service and interface
 * ids and the index from the request, so the caller can pair the reply with its call; the last
 * constructor takes these values directly. Unlike the request types, these constructors store null
 * data or args exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class MethodResult : AnswerObject
	{
		private Byte[] _data;
		private List<Byte[]> _args;

		/// <summary>
		/// Uses the NetObject defaults of Guid.Empty ids and index -1; these are replaced when
		/// FromStream reads a message.
		/// </summary>
		public MethodResult()
			: base(ObjectType.MethodReturn)
		{			
			this._data = new Byte[0];
			this._args = new List<byte[]>();
		}

		public MethodResult(MethodCall methodCall, Byte[] data, List<Byte[]> args)
			: base(ObjectType.MethodReturn, methodCall.OperationId, methodCall.ServiceId, methodCall.InterfaceId, methodCall.Index)
		{
			this._data = data;
			this._args = args;
		}

		public MethodResult(EventRaise eventRaise, Byte[] data, List<Byte[]> args)
			: base(ObjectType.MethodReturn, eventRaise.OperationId, eventRaise.ServiceId, eventRaise.InterfaceId, eventRaise.Index)
		{
			this._data = data;
			this._args = args;
		}

		public MethodResult(Guid operationId, Guid serviceId, Guid interfaceId, Int32 index, Byte[] data, List<Byte[]> args)
			: base(ObjectType.MethodReturn, operationId, serviceId, interfaceId, index)
		{
			this._data = data;
			this._args = args;
		}

		#region Properties

		public Byte[] Result
		{
			get
			{
				return this._data;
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
			this._data = Serialize.ValueFromStream<Byte[]>(stream);
			this._args = Serialize.ValueFromStream<List<Byte[]>>(stream);
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			// Result is written before Args, and FromStream reads them in that same order.
			Serialize.ValueToStream<Byte[]>(stream, this._data);
			Serialize.ValueToStream<List<Byte[]>>(stream, this._args);
		}

		#endregion
	}
}
