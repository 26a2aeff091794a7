/*
 * Reply that carries a ResultCode failure back to the caller; Throw rethrows it as a
 * ResultCodeException built from the code and the stack trace string. It uses the
 * ObjectType.Exception kind, which differs from NetException's kind. ToStream writes the code and
 * then the stack trace after the header, and FromStream reads them in that order.
 */
using System;
using System.Linq;
using System.IO;

using Styx;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class NetResultCodeException : AnswerObject
	{
		private ResultCode _code;
		private String _stackTrace;

		public NetResultCodeException()
			: base(ObjectType.Exception)
		{
			// An empty object starts with Results.ResultNotDefined until FromStream overwrites it.
			this._code = Results.ResultNotDefined;
			this._stackTrace = "";
		}

		public NetResultCodeException(RequestObject request, ResultCodeException exception)
			: this(request.OperationId, request.ServiceId, request.InterfaceId, request.Index, exception)
		{

		}
		
		public NetResultCodeException(Guid operationId, Guid serviceId, Guid interfaceId, Int32 index, ResultCodeException exception)
			: base(ObjectType.Exception, operationId, serviceId, interfaceId, index)
		{
			this._code = exception.ResultCode;
			// Only the result code is taken from the exception; the stack trace is sent empty.
			this._stackTrace = "";
		}

		#region Methods

		public void Throw()
		{
			throw new ResultCodeException(this._code, this._stackTrace);
		}

		#endregion

		#region ISerializable Members

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<ResultCode>(stream, this._code);
			Serialize.ValueToStream<String>(stream, this._stackTrace);
		}

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			this._code = Serialize.ValueFromStream<ResultCode>(stream);
			this._stackTrace = Serialize.ValueFromStream<String>(stream);
		}

		#endregion
	}
}
