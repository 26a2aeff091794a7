/*
 * Request message for detaching from an event identified by service, interface and member index;
 * each construction gets a new operation id.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class EventDetachment : RequestObject
	{
		public EventDetachment()
			: base(ObjectType.EventDetachment, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
		}

		public EventDetachment(Guid serviceId, Guid interfaceId, Int32 methodId)
			: base(ObjectType.EventDetachment, Guid.NewGuid(), serviceId, interfaceId, methodId)
		{

		}
	}
}
