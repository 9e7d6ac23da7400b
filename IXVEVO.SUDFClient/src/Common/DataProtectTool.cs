/*
 * Protects text with Windows DPAPI (ProtectedData) at machine scope, either as a file or as a
 * binary value under a fixed Protected subkey of HKLM\SOFTWARE, and reads it back. Text is
 * converted with Encoding.Unicode in both directions, and every protect and unprotect call uses
 * the entropy from GetRandomEntropy. File writes go through internalEncryptFile and
 * EncryptDataToStream, and file reads through DecryptDataFromStream. Failures are logged when
 * debugging is on and become false or an empty string.
 */
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.SUDFClient.Common
{
	public class DataProtectTool
	{
		/// <summary>
		/// Serializes file writes with each other only; reads take _loadLock, so a read and a write
		/// of one file can still overlap.
		/// </summary>
		private static object _saveLock = new object();

		private static object _loadLock = new object();

		/// <summary>
		/// Returns true only if protected bytes were written; an empty fileContent returns false
		/// but still leaves an empty file, because the file is created before the empty buffer is
		/// rejected.
		/// </summary>
		public bool EncryptFile(string fileContent, string destinationPath)
		{
			lock (_saveLock)
			{
				try
				{
					byte[] bytes = Encoding.Unicode.GetBytes(fileContent);
					return internalEncryptFile(bytes, destinationPath);
				}
				catch (Exception ex)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Exception]Exception in EncryptFile(byte[] fileContent): " + ex.Message);
					}
				}
				return false;
			}
		}

		public string DecryptFile(string filePath)
		{
			FileLoadResult result = FileLoadResult.Successful;
			return DecryptFile(filePath, ref result);
		}

		/// <summary>
		/// Sets result to NotExist for a missing file and to LoadFailed when opening, reading or
		/// unprotecting throws, returning an empty string in both cases. A zero-length file also
		/// returns an empty string, but with result Successful, because DecryptDataFromStream
		/// returns an empty array for length 0.
		/// </summary>
		internal string DecryptFile(string filePath, ref FileLoadResult result)
		{
			lock (_loadLock)
			{
				result = FileLoadResult.Successful;
				if (File.Exists(filePath))
				{
					FileStream fileStream = null;
					try
					{
						fileStream = new FileStream(filePath, FileMode.Open);
						int length = (int)fileStream.Length;
						byte[] decrypted = DecryptDataFromStream(GetRandomEntropy(), DataProtectionScope.LocalMachine, fileStream, length);
						// Trim drops leading and trailing whitespace that EncryptFile may have
						// stored.
						return Encoding.Unicode.GetString(decrypted).Trim();
					}
					catch (Exception ex)
					{
						result = FileLoadResult.LoadFailed;
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("[Exception]Exception in DecryptFile: " + ex.Message);
						}
					}
					finally
					{
						if (fileStream != null)
						{
							fileStream.Close();
						}
					}
				}
				else
				{
					result = FileLoadResult.NotExist;
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("File not exist: " + filePath);
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// The key is opened, not created, so nothing is stored if it is missing; an existing value
		/// with the same name is overwritten.
		/// </summary>
		public void EncryptString(string name, string value)
		{
			try
			{
				byte[] entropy = GetRandomEntropy();
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + RegistryHelper.Set64BitPath() + "\\Velvito-Calmelix\\HPActiveSupport\\Protected", writable: true);
				if (registryKey != null)
				{
					byte[] protectedValue = ProtectedData.Protect(Encoding.Unicode.GetBytes(value), entropy, DataProtectionScope.LocalMachine);
					registryKey.SetValue(name, protectedValue, RegistryValueKind.Binary);
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("exception in EncryptString: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Returns an empty string if the key or value is missing, the value is empty, or it is not
		/// a byte array (the cast throws and is caught).
		/// </summary>
		public string DecryptString(string name)
		{
			try
			{
				byte[] entropy = GetRandomEntropy();
				byte[] protectedValue = null;
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + RegistryHelper.Set64BitPath() + "\\Velvito-Calmelix\\HPActiveSupport\\Protected");
				if (registryKey != null)
				{
					protectedValue = (byte[])registryKey.GetValue(name, null);
					byte[] value = null;
					if (protectedValue != null && protectedValue.Length != 0)
					{
						value = ProtectedData.Unprotect(protectedValue, entropy, DataProtectionScope.LocalMachine);
					}
					registryKey.Close();
					if (value != null && value.Length != 0)
					{
						return Encoding.Unicode.GetString(value);
					}
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("exception in DecryptString: " + ex.Message);
				}
			}
			return string.Empty;
		}

		private bool internalEncryptFile(byte[] fileContent, string destinationPath)
		{
			bool encrypted = false;
			FileStream fileStream = null;
			try
			{
				fileStream = new FileStream(destinationPath, FileMode.Create);
				encrypted = EncryptDataToStream(fileContent, GetRandomEntropy(), DataProtectionScope.LocalMachine, fileStream) > 0;
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("internalEncrptFile result: " + encrypted);
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Exception]Exception in internalEncrptFile: " + ex);
				}
			}
			finally
			{
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
			// Runs after the stream is closed, whatever the outcome, even when the file could not
			// be created.
			FileACLUtil.RemoveFileSecurity(destinationPath);
			return encrypted;
		}

		/// <summary>
		/// Built from a constant string, so every call returns the same bytes; Unprotect needs the
		/// entropy that Protect was given, so changing this leaves earlier files and registry
		/// values unreadable.
		/// </summary>
		private byte[] GetRandomEntropy()
		{
			string text = "ENTROPY_PLACEHOLDER";
			text = text.Replace("1", " ").Replace("3", " ").Replace("5", " ")
				.Replace("7", " ")
				.Replace("0", " ")
				.Replace(" ", string.Empty);
			return GetHash(text);
		}

		/// <summary>
		/// Returns the UTF-8 bytes of the input unchanged.
		/// </summary>
		private static byte[] GetHash(string inputString)
		{
			return Encoding.UTF8.GetBytes(inputString);
		}

		/// <summary>
		/// Returns the number of protected bytes written, or 0 when buffer or stream is null,
		/// buffer or entropy is empty, the stream is not writable, or protection throws.
		/// </summary>
		private int EncryptDataToStream(byte[] buffer, byte[] entropy, DataProtectionScope scope, Stream stream)
		{
			if (buffer == null || buffer.Length <= 0 || entropy.Length <= 0 || entropy == null || stream == null)
			{
				return 0;
			}
			int result = 0;
			try
			{
				byte[] protectedBuffer = ProtectedData.Protect(buffer, entropy, scope);
				if (stream.CanWrite && protectedBuffer != null)
				{
					stream.Write(protectedBuffer, 0, protectedBuffer.Length);
					result = protectedBuffer.Length;
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Exception]Exception in EncryptDataToStream: " + ex.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the blob with a single Read call, then unprotects it. Exceptions are rethrown so
		/// that DecryptFile reports LoadFailed.
		/// </summary>
		private byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope, Stream stream, int length)
		{
			if (stream == null || length <= 0 || entropy == null || entropy.Length <= 0)
			{
				return new byte[0];
			}
			byte[] protectedBuffer = new byte[length];
			byte[] result = null;
			try
			{
				if (stream.CanRead)
				{
					stream.Read(protectedBuffer, 0, length);
					return ProtectedData.Unprotect(protectedBuffer, entropy, scope);
				}
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Info] Inside DecryptDataFromStream, could not read the stream.");
				}
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Exception]Exception in DecryptDataFromStream: " + ex.Message);
				}
				throw;
			}
			return result;
		}
	}
}
