/*
 * Limits the framework display-name attribute to classes, structs, enums, methods, properties and
 * events, one use per target and not inherited, passing the name straight to the base constructor.
 */
using System;

namespace Styx
{
	// **********************************************************************
	/// <summary>
	/// Specifies type or member display name
	/// </summary>
	/// 
	[AttributeUsage( AttributeTargets.Class |
		AttributeTargets.Struct | AttributeTargets.Enum |
		AttributeTargets.Method | AttributeTargets.Property |
		AttributeTargets.Event,
		AllowMultiple = false, Inherited = false )]
	public class DisplayNameAttribute :
		System.ComponentModel.DisplayNameAttribute
	{
		public DisplayNameAttribute( string displayName ) :
			base( displayName )
		{ }
	}
}
