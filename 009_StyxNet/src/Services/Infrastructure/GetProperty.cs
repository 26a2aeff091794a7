/*
 * Request message for reading a property; the property id travels in the Index slot, and each
 * construction gets a new operation id.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class GetProperty : RequestObject
	{
		public GetProperty()
			: base(ObjectType.GetProperty, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
		}

		public GetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId)
			: base(ObjectType.GetProperty, Guid.NewGuid(), serviceId, interfaceId, propertyId)
		{
		}
	}
}
