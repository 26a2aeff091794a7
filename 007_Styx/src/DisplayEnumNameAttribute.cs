using System;

namespace Styx
{
	/// <summary>
	/// Specifies type or member display name
	/// </summary>
	[AttributeUsage( AttributeTargets.Field,
		AllowMultiple = false, Inherited = false )]
	public class DisplayEnumNameAttribute : Attribute
	{
		/// <summary>
		/// Allowed on fields only, which for this attribute means enum members.
		/// </summary>
		private readonly string _displayName;

		/// <summary>
		/// Initialize a new instance of the DisplayName class.
		/// </summary>
		/// <param name="displayName">Display name for the property or event.</param>
		public DisplayEnumNameAttribute( string displayName )
		{
			_displayName = displayName;
		}

		/// <summary>
		/// Gets the display name for the property, event, or public void method that takes no arguments stored in this attribute.
		/// </summary>
		public string DisplayName
		{
			get { return _displayName; }
		}
	}
}
