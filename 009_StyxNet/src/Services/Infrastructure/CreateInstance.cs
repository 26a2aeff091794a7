/*
 * Request message asking for an instance; each construction gets a fresh operation id, with the
 * interface id set to Guid.Empty and the index to -1.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class CreateInstance : RequestObject
	{
		public CreateInstance()
			: base(ObjectType.CreateInstance, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
		}

		public CreateInstance(Guid serviceId)
			: base(ObjectType.CreateInstance, Guid.NewGuid(), serviceId, Guid.Empty, -1)
		{

		}
	}
}
