/*
 * Declares kernel32 P/Invoke functions that convert FAT (DOS) date and time values to FILETIME and
 * SYSTEMTIME; TFile uses them to turn cabinet entry timestamps into DateTime values.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.SUDFClient.Common
{
	internal class DateTimeConvert
	{
		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		public static extern uint GetLastError();

		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool DosDateTimeToFileTime(UInt16 wFatDate, UInt16 wFatTime, FILETIME lpFileTime);

		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool FileTimeToLocalFileTime(FILETIME lpFileTime, FILETIME lpLocalFileTime);

		[DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool FileTimeToSystemTime(FILETIME lpFileTime, SYSTEMTIME lpSystemTime);
	}
}
