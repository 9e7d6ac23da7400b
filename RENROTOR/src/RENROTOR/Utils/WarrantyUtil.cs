/*
 * Reads warranty and care pack dates for one serial number from HKLM once, in the constructor, and
 * exposes them read-only, reporting empty values as null.
 */
using System;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
    class WarrantyUtil
    {
        private string _WSD;
        private string _WED;
        private string _CED;

        public WarrantyUtil(string serialNumber)
        {
            RetrieveWarrantyInfo(serialNumber);
        }

        //Warranty Start Date
        public string WSD
        {
            // Both null and an empty string come out as null, so callers need only one check.
            get { return string.IsNullOrEmpty(_WSD) ? null : _WSD; }
        }

        //Warranty End Date
        public string WED
        {
            get { return string.IsNullOrEmpty(_WED) ? null : _WED; }
        }

        //Care Pack End Date
        public string CED
        {
            get { return string.IsNullOrEmpty(_CED) ? null : _CED; }
        }

        private void RetrieveWarrantyInfo(string serialNumber)
        {
            try
            {
                // The serial number is appended directly to CommonUtils.WarrantyRegPath; a missing
                // key leaves all three dates null.
                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(CommonUtils.WarrantyRegPath + serialNumber);
                if (machineKey == null)
                {
                    return;
                }

                // Each value must be a string; a value of another type throws on the cast, is
                // logged, and leaves that field and the ones after it unset.
                _WSD = (string)machineKey.GetValue("WSD", null);
                _WED = (string)machineKey.GetValue("WED", null);
                _CED = (string)machineKey.GetValue("CED", null);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WarrantyUtil - RetrieveWarrantyInfo() - Exception: " + ex.Message);
                }
            }
        }
    }
}
