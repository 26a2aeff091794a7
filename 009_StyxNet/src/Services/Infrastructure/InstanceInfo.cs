/*
 * Reply to a CreateInstance request that lists the interface Guids an instance exposes. It copies
 * the request's operation, service and interface ids and its index, so the requester can match the
 * reply to its request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Styx.Net.Services.Infrastructure
{
	internal sealed class InstanceInfo : AnswerObject
	{
		List<Guid> _availableInterfaces;

		public InstanceInfo()
			: base(ObjectType.InstanceInfo, Guid.NewGuid(), Guid.Empty, Guid.Empty, -1)
		{
			this._availableInterfaces = new List<Guid>();
		}

		public InstanceInfo(CreateInstance request, List<Guid> interfaces)
			: base(ObjectType.InstanceInfo, request.OperationId, request.ServiceId, request.InterfaceId, request.Index)
		{
			// The ids are copied into a fresh list, so later changes to the caller's list do not
			// affect this reply; a null list makes AddRange throw.
			this._availableInterfaces = new List<Guid>();
			this._availableInterfaces.AddRange(interfaces);
		}

		#region Properties

		public List<Guid> AvailableInterfaces
		{
			get
			{
				return this._availableInterfaces;
			}
		}

		#endregion

		#region ISerializable Members

		public override void FromStream(Stream stream)
		{
			base.FromStream(stream);
			// The list is read right after the NetObject header, which matches the order ToStream
			// writes.
			this._availableInterfaces = Serialize.ValueFromStream<List<Guid>>(stream);
		}

		public override void ToStream(Stream stream)
		{
			base.ToStream(stream);
			Serialize.ValueToStream<List<Guid>>(stream, this._availableInterfaces);
		}

		#endregion
	}
}
