/*
 * Marker attribute, carrying no data, that can be applied only to interfaces.
 */
using System;

namespace Styx.Net
{
    [AttributeUsage(AttributeTargets.Interface)]
	public sealed class NetworkAccessibleAttribute : Attribute
	{
        public NetworkAccessibleAttribute()
        {

        }
	}
}
