/*
 * Request message asking to destroy an instance; each construction gets a fresh operation id, with
 * the interface id set to Guid.Empty and the index to -1.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class DestroyInstance : RequestObject
	{
		public DestroyInstance()
			: base(ObjectType.DestroyInstance, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
		}

		public DestroyInstance(Guid serviceId)
			: base(ObjectType.DestroyInstance, Guid.NewGuid(), serviceId, Guid.Empty, -1)
		{

		}
	}
}
