using System;
using Microsoft.Win32;

namespace VelriFen.Utilities
{
	/// <summary>
	/// This class is used to check the installed .NET Framework version
	/// </summary>
	internal static class NetVersion
	{
		/// <summary>
		/// To check whether .NET 4.5 or higher is installed on this PC or not 
		/// </summary>
		internal static bool Is45orHigherInstalled()
		{
			RegistryKey ndpKey = null;
			try
			{
				ndpKey = Registry.LocalMachine.OpenSubKey(
				   @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\");
				if (ndpKey != null)
				{
					int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
					// Release values at or above 378389 count as installed.
					if (releaseKey >= 378389)
						return true;
				}
			}
			catch
			{
			}
			finally
			{
				if (ndpKey != null)
					ndpKey.Close();
			}
			return false;
		}
	}
}
