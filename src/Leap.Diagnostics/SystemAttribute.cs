using System;

namespace Leap.Diagnostics
{
	//
	// System of Assembly
	//

	/// <remarks>
	/// These Attributes are used for categorizing types and exceptions
	///</remarks>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	[Obsolete]
	 public class SystemAttribute : Attribute
	{
        ///<Summary>
        /// Assigns the Attribute
        ///</summary>
		public SystemAttribute(string system)
		{
			// Inside this class the name System binds to this property rather than the namespace,
			// so framework types here need the using directive or global::System.
			System = system;
		}

		private string m_system;

        ///<Summary>
        /// Gets or Sets a System to the Attribute
        ///</summary>
		public string System
		{
			get
			{
				return m_system;
			}
			set
			{
				m_system = value;
			}
		}

        ///<Summary>
        /// String representation of the Attribute
        ///</summary>
		public override string ToString()
		{
			// Returns the system as given, including null. Like LayerAttribute, it is
			// assembly-only, single-use and obsolete.
			return System;
		}
	}
}
