/*
 * Request message for attaching to an event identified by service, interface and member index;
 * each construction gets a new operation id.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class EventAttachment : RequestObject
	{
		public EventAttachment()
			: base(ObjectType.EventAttachment, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
		}

		public EventAttachment(Guid serviceId, Guid interfaceId, Int32 methodId)
			: base(ObjectType.EventAttachment, Guid.NewGuid(), serviceId, interfaceId, methodId)
		{
			
		}
	}
}
