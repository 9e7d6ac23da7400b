/*
 * Decides whether the warranty-check tool under the resources folder needs replacing, and
 * separately downloads a cab from the updater base URL and extracts it into that folder. Both
 * methods share the resources path built once in the constructor. Download does not consult
 * IsUpdateNeeded, and it reports its outcome as a status code rather than throwing.
 */
using System.Diagnostics;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.OldDORDALIOUpgrade;
using VelriFen.Utilities;
using IXVEVO.SupportFramework.Common;

namespace VelriFen.OldDORDALIOUpgrade
{
	class HPWCUpdater
	{
		private string _rootFolder;

		internal HPWCUpdater()
		{
			_rootFolder = SharedCommon.HPSAPath + @"Resources\";
		}

		internal bool IsUpdateNeeded()
		{
			try
			{
				string hpwcitem = _rootFolder + @"HPWarrantyCheck\HPWarrantyChecker.exe";
				// If the executable is missing, an update is needed.
				if (!File.Exists(hpwcitem))
					return true;

				//5.13.1.1 is the first 5.13 version
				if (new System.Version(FileVersionInfo.GetVersionInfo(hpwcitem).FileVersion) < new System.Version("5.13.1.1"))
					return true;
			}
			catch (System.Exception ex)
			{
				SharedCommon.ErrorText = "<HPWCUpdater_IsUpdateNeeded>:" + ex.Message;

				if (DebugLog.IsDebug)
					DebugLog.LogDebugMessage("isResourceUpdateNeeded: exception: " + ex.Message, DebugLog.IndentType.None);
			}
			return false;
		}

		internal StatusCodeEnum Download()
		{
			string url = UpdaterConfig.UpdaterBaseURL + "/HPWarrantyCheck_Partial.cab";
			string cabFilename = _rootFolder + "/HPWarrantyCheck_Partial.cab";
			if (WebUtil.DownloadFileFromServer(url, cabFilename, true))
			{
				if (WebUtil.UnzipFile(cabFilename, _rootFolder))
					return StatusCodeEnum.Success;
				else
				{
					// Reads the shared ErrorCode so that a signature failure is reported apart
					// from other extraction failures.
					if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
						return StatusCodeEnum.FileNotSigned;
					return StatusCodeEnum.ExtractFailuare;
				}
			}

			return StatusCodeEnum.DownloadFailure;
		}
	}
}
