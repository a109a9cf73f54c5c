/*
 * Reads the connection string named Diagnostics from application configuration for data access.
 */
using System.Configuration;

namespace Leap.Diagnostics.Data
{
	//
	// Config
	//


	public class Config
	{
		public static string GetConnectionString()
		{
			return ConfigurationManager.ConnectionStrings["Diagnostics"].ConnectionString;
		}
	}
}
