using System;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace IXVEVO.SupportFramework.Common.Security
{
    /// <summary>
    /// Authenticode checks: a file passes when its signature is valid, chains to a trusted root,
    /// and its signer is the vendor (a subject ServerCertificateValidationScope accepts).
    /// Windows verifies with WinVerifyTrust; other hosts with osslsigncode.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

        public static bool VerifyHPSignature(string path)
        {
            try
            {
                X509Certificate signer = Environment.OSVersion.Platform == PlatformID.Win32NT ? VerifyOnWindows(path) : VerifyWithOsslsigncode(path);
                return signer != null && new ServerCertificateValidationScope().ValidateSSLCertificate(null, signer, null, SslPolicyErrors.None);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("VerifyHPSignature: " + e.Message);
                return false;
            }
        }

        private static X509Certificate VerifyOnWindows(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                // no UI, no revocation check, a file
                var data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                if (WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) != 0)
                {
                    return null;
                }
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
            return X509Certificate.CreateFromSignedFile(path);
        }

        private static X509Certificate VerifyWithOsslsigncode(string path)
        {
            path = path.Replace('\\', '/');
            if (!File.Exists(path) || !Osslsigncode("verify -in \"" + path + "\"").TrimEnd().EndsWith("Succeeded"))
            {
                return null;
            }
            string signature = Path.GetTempFileName();
            try
            {
                File.Delete(signature);
                Osslsigncode("extract-signature -in \"" + path + "\" -out \"" + signature + "\"");
                var cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(signature));
                return cms.SignerInfos[0].Certificate;
            }
            finally
            {
                File.Delete(signature);
            }
        }

        private static string Osslsigncode(string arguments)
        {
            string output;
            ProcessHelper.RunTool("osslsigncode", arguments, out output);
            return output;
        }
    }
}
