using System;

namespace Leap.Diagnostics
{
	//
	// Category of Type
	//

	/// <remarks>
	/// These Attributes are used for categorizing types and exceptions
	///</remarks>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class CategoryAttribute : Attribute
	{
        ///<Summary>
        /// Assigns the Attribute
        ///</summary>
		public CategoryAttribute(string category)
		{
			// AllowMultiple lets one target carry several categories; each instance holds one
			// category string.
			Category = category;
		}

		private string m_category;

        ///<Summary>
        /// Gets or Sets a Category to the Attribute
        ///</summary>
		public string Category
		{
			get
			{
				return m_category;
			}
			set
			{
				m_category = value;
			}
		}

        ///<Summary>
        /// String representation of the Attribute
        ///</summary>
		public override string ToString()
		{
			// Returns the category as given, which is null if null was passed in.
			return Category;
		}
	}
}
