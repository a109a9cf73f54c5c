using System;

namespace Leap.Diagnostics
{
	//
	// Layer of Assembly
	//

	/// <remarks>
	/// These Attributes are used for categorizing types and exceptions
	///</remarks>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    [Obsolete]
	public class LayerAttribute : Attribute
	{
        ///<Summary>
        /// Assigns the Attribute
        ///</summary>
		public LayerAttribute(string layer)
		{
			// This is assembly-only and single-use, so each assembly declares at most one layer.
			// Any use raises an Obsolete compiler warning.
			Layer = layer;
		}

		private string m_layer;

        ///<Summary>
        /// Gets or Sets the Attribute
        ///</summary>
		public string Layer
		{
			get
			{
				return m_layer;
			}
			set
			{
				m_layer = value;
			}
		}

        ///<Summary>
        /// String representation of the Attribute
        ///</summary>
		public override string ToString()
		{
			// Returns the layer as given, including null.
			return Layer;
		}
	}
}
