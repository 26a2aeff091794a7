/*
 * Intermediate base for reply messages that adds no fields and only passes its constructor
 * arguments on to NetObject.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal class AnswerObject : NetObject
	{
		protected AnswerObject(ObjectType type)
			: base(type)
		{

		}

		protected AnswerObject(ObjectType type, Guid operationId, Guid serviceId, Guid interfaceId, int index)
			: base(type, operationId, serviceId, interfaceId, index)
		{
		}
	}
}
