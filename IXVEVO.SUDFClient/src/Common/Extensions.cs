/*
 * Appends a message line to a StringBuilder, prefixed with the current local time.
 */
using System;
using System.Text;

namespace IXVEVO.SUDFClient.Common
{
	public static class Extensions
	{
		public static void AppendDebuglogFormatString(this StringBuilder logMessage, string message)
		{
			logMessage.AppendLine($"{DateTime.Now}: {message}");
		}
	}
}
