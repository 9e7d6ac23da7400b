/*
 * Represents one file entry of a cabinet, built only from FILE_IN_CABINET_INFO, since the
 * parameterless constructor throws. The name in the cabinet is split into a directory Path and a
 * file Name, and the DOS timestamp is converted through DateTimeConvert. Equality compares Path
 * and Name without regard to case, so entries work as keys in hashed collections.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IXVEVO.SUDFClient.Common
{
	internal class TFile
	{
		private string m_Name = "";

		private string m_Path = "";

		private DateTime m_Date;

		private uint m_Size;

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		public DateTime Date
		{
			get
			{
				return m_Date;
			}
			set
			{
				m_Date = value;
			}
		}

		public uint Size
		{
			get
			{
				return m_Size;
			}
			set
			{
				m_Size = value;
			}
		}

		public string Path
		{
			get
			{
				return m_Path;
			}
			set
			{
				m_Path = value;
			}
		}

		/// <summary>
		/// For "docs\a.txt", Path is "docs" and FullName is "docs\a.txt"; a name without a
		/// directory gets an empty Path, so FullName becomes "\a.txt".
		/// </summary>
		public string FullName => Path + System.IO.Path.DirectorySeparatorChar + Name;

		public TFile(FILE_IN_CABINET_INFO fileInCabinetInfo)
		{
			Name = System.IO.Path.GetFileName(fileInCabinetInfo.NameInCabinet);
			Path = System.IO.Path.GetDirectoryName(fileInCabinetInfo.NameInCabinet);
			Size = fileInCabinetInfo.FileSize;
			Date = GetDateTime(fileInCabinetInfo.DosDate, fileInCabinetInfo.DosTime);
		}

		public TFile()
		{
			throw new NotSupportedException();
		}

		public override string ToString()
		{
			return FullName;
		}

		public override int GetHashCode()
		{
			// Hashes what Equals compares, Path and Name ignoring case, so equal files hash alike.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(FullName);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			// A subclass instance never equals a base TFile, even when its Path and Name match.
			if (GetType() != obj.GetType())
			{
				return false;
			}
			TFile tFile = (TFile)obj;
			if (string.Compare(Path, tFile.Path, ignoreCase: true) == 0 && string.Compare(Name, tFile.Name, ignoreCase: true) == 0)
			{
				return true;
			}
			return false;
		}

		public static bool operator ==(TFile a, TFile b)
		{
			// The casts to object stop the null checks from calling this operator again.
			if ((object)a == null)
			{
				return (object)b == null;
			}
			return a.Equals(b);
		}

		public static bool operator !=(TFile a, TFile b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Converts DOS date/time to FILETIME, then to SYSTEMTIME, without any time-zone shift; the
		/// resulting DateTime has Unspecified kind.
		/// </summary>
		private DateTime GetDateTime(ushort date, ushort time)
		{
			FILETIME lpFileTime = new FILETIME();
			SYSTEMTIME lpSystemTime = new SYSTEMTIME();
			DateTimeConvert.DosDateTimeToFileTime(date, time, lpFileTime);
			DateTimeConvert.FileTimeToSystemTime(lpFileTime, lpSystemTime);
			return new DateTime(lpSystemTime.wYear, lpSystemTime.wMonth, lpSystemTime.wDay, lpSystemTime.wHour, lpSystemTime.wMinute, lpSystemTime.wSecond, lpSystemTime.wMilliseconds);
		}
	}
}
