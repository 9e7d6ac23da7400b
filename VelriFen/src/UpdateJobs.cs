/*
 * Runs a list of updaters as one job, passing each phase to every added job in the order added.
 * IsUpdateNeeded must run first, because Download reads the combined _updateNeeded it sets.
 * Install and Close then walk the same list.
 */
using System.Collections.Generic;

namespace VelriFen
{
    /// <summary>
    /// Updating agent interface.
    /// </summary>
    public class UpdateJobs : UpdateBase
    {
        List<UpdateBase> _jobs = new List<UpdateBase>();
        /// <summary>
        /// Duplicates are found with List.Contains, which uses Equals, so adding the same job twice
        /// keeps one entry.
        /// </summary>
        public void AddJob(UpdateBase job)
        {
            if (!_jobs.Contains(job))
            {
                _jobs.Add(job);
            }
        }

        internal override bool IsUpdateNeeded()
        {
            _updateNeeded = false;
            // Every job is asked, even after one has already needed an update, so each job's own
            // check state and serverFail get set.
            foreach (UpdateBase job in _jobs)
            {
                PatchUpdater pu = job as PatchUpdater;
                if (job.IsUpdateNeeded())
                {
                    _updateNeeded = true;

                    // do something special for the Support Assistant patch
                    if (pu != null && pu.IsHpsaPatch)
                    {
                        // When the Support Assistant patch needs an update,
                        // SharedCommon.HPSAPatchVersion is copied into Report.HpsaOld.
                        Report.HpsaOld = SharedCommon.HPSAPatchVersion;
                    }
                }
                if (job.serverFail)
                {
                    serverFail = true;//set if either SSFUpdater  or patchUpdater can't access the updateserver
                }
            }
            return _updateNeeded;
        }

        internal override StatusCodeEnum Download()
        {
            // With nothing to update, only ExecuteCommand.DownloadResources runs, and its status
            // is returned.
            if (!_updateNeeded)
            {
                return ExecuteCommand.DownloadResources(false);
            }

            StatusCodeEnum ret = StatusCodeEnum.Success;
            // Jobs download in order, and the first non-success status stops the rest.
            // DownloadResources runs only after all succeed, and its own status is not returned.
            foreach (UpdateBase job in _jobs)
            {
                StatusCodeEnum status = job.Download();
                if (status != StatusCodeEnum.Success)
                {
                    ret = status;
                    break;
                }
            }
            if (ret == StatusCodeEnum.Success)
            {
                ExecuteCommand.DownloadResources(false);
            }
            return ret;
        }

        internal override InstallStatus Install()
        {
            InstallStatus allInstallStatus = InstallStatus.Pass;
            // Fail or ExtractFailuare ends the loop and becomes the result. Reboot is kept, and a
            // later Pass does not clear it. Other statuses, such as Timeout or NoInstall, leave
            // the result unchanged.
            foreach (UpdateBase job in _jobs)
            {
                InstallStatus curInstallStatus = job.Install();
                if (curInstallStatus == InstallStatus.Fail || curInstallStatus == InstallStatus.ExtractFailuare)
                {
                    allInstallStatus = curInstallStatus;
                    break;// if one fails to install, skip all the rest
                }
                if (curInstallStatus == InstallStatus.Reboot)
                {
                    allInstallStatus = curInstallStatus;
                }
            }

            return allInstallStatus;
        }

        internal override bool Close()
        {
            // Each job is closed and its result ignored, so this always reports true.
            foreach (UpdateBase job in _jobs)
            {
                job.Close();
            }
            return true;
        }
    }
}
