/*
 * Reply that carries an exception across the wire as its type name and message; Throw rebuilds it
 * on the receiving side as a NetworkException. Only the full type name and the message are kept,
 * so the original exception object and its type are not recreated.
 */
using System;
using System.Linq;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class NetException : AnswerObject
	{
		private String _exceptionType;
		private String _message;
		private String _stackTrace;

		public NetException()
			: base(ObjectType.NetException)
		{
			this._exceptionType = "";
			this._message = "";
			this._stackTrace = "";
		}

		public NetException(RequestObject request, Exception exception)
			: this(request.OperationId, request.ServiceId, request.InterfaceId, request.Index, exception)
		{

		}
		
		public NetException(Guid operationId, Guid serviceId, Guid interfaceId, Int32 index, Exception exception)
			: base(ObjectType.NetException, operationId, serviceId, interfaceId, index)
		{
			this._exceptionType = exception.GetType().FullName;
			this._message = exception.Message;
			// This constructor always sends the stack trace as an empty string.
			this._stackTrace = "";
		}

		#region Methods

		public void Throw()
		{
			// NetworkException formats these as "type, 'message'"; for example, an
			// InvalidOperationException with message X becomes "System.InvalidOperationException,
			// 'X'".
			throw new NetworkException(this._exceptionType, this._message, this._stackTrace);
		}

		#endregion

		#region ISerializable Members

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			// Three strings follow the header in the order type, message, stack trace, matching
			// ToStream.
			this._exceptionType = Serialize.ValueFromStream<String>(stream);
			this._message = Serialize.ValueFromStream<String>(stream);
			this._stackTrace = Serialize.ValueFromStream<String>(stream);
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<String>(stream, this._exceptionType);
			Serialize.ValueToStream<String>(stream, this._message);
			Serialize.ValueToStream<String>(stream, this._stackTrace);
		}

		#endregion
	}
}
