/*
 * Reply with no payload that copies the request's ids and index, so the caller can match the
 * completed call.
 */
using System;
using System.Linq;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class VoidResult : AnswerObject
	{
		public VoidResult()
			: base(ObjectType.VoidResult)
		{
		}

		public VoidResult(RequestObject request)
			: base(ObjectType.VoidResult, request.OperationId, request.ServiceId, request.InterfaceId, request.Index)
		{
		}
	}
}
