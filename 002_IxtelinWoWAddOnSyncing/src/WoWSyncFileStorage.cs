/*
 * Loads and saves one settings file, found by joining the install path and relativePath, together
 * with a version kept in a sibling ".ver" file. readData reads the file into data,
 * gzip-compressing it for the Zip type, then takes the version from disk if one is found.
 * writeData writes data back, decompressing it first for Zip, and only then writes version. A Zip
 * read or write that fails falls back to the plain path, so data may hold either form.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Diagnostics;

using Ixtelin.Emily.Common;

namespace Ixtelin.WoWAddOnSyncing
{
	/// <summary>
	/// Only Plain and Zip are handled by readData and writeData; Unspecified leaves both returning
	/// false without touching the disk.
	/// </summary>
	public enum WoWSyncFileStorageType
	{
		WoWFileStorageType_Unspecified,
		WoWFileStorageType_Plain,
		WoWFileStorageType_Zip
	};

	[Serializable]
	public class WoWSyncFileStorage
	{
		protected static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public WoWSyncVersion version { get; set; }
		public WoWSyncFileStorageType type { get; set; }
		public string relativePath { get; set; }
		public byte[] data { get; set; }

		public WoWSyncFileStorage(string path)
		{
			type = WoWSyncFileStorageType.WoWFileStorageType_Plain;
			relativePath = path;
			version = new WoWSyncVersion(0, 0, 0, 1);
		}

		public bool readData()
		{
			bool result = false;

			switch (type)
			{
				case WoWSyncFileStorageType.WoWFileStorageType_Plain:
					result = readPlainData();
					break;

				case WoWSyncFileStorageType.WoWFileStorageType_Zip:
					result = readGzipData();
					break;
			}
			// The version is read only after the data read succeeded, and a missing version does
			// not fail readData.
			if (result)
			{
				readVersion();
			}
			return result;
		}

		private bool readPlainData()
		{
			bool result = false;

			try
			{
				string fullPath = WoWUtilities.GetWoWInstallPath() + relativePath;
				data = File.ReadAllBytes(fullPath);
				_logger.Debug("{0}: File: [{1}]; data: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, fullPath, data.ToString());
				result = true;
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				result = false;
			}

			return result;
		}

		private bool readGzipData()
		{
			bool result = false;
			string fullPath = WoWUtilities.GetWoWInstallPath() + relativePath;

			// The whole file is compressed into memory: the GZipStream writes into temp, so data
			// ends up holding gzip bytes while the file on disk stays uncompressed.
			FileStream settingsFile = new FileStream(fullPath, FileMode.Open);
			MemoryStream temp = new MemoryStream();
			GZipStream gzip = new GZipStream(temp, CompressionMode.Compress);
			try
			{
				settingsFile.CopyTo(gzip);
				// Closing the gzip stream flushes the gzip trailer into temp; ToArray before this
				// would return incomplete output. It closes temp too, so temp's position can no
				// longer be set, but ToArray still works.
				gzip.Close();
				data = temp.ToArray();
				result = true;
			}
			catch (Exception e)
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				result = readPlainData();	// it's not a gzip, so just read it as a plain file
			}
			finally
			{
				gzip.Close();
				temp.Close();
				settingsFile.Close();
			}
			return result;
		}

		public WoWSyncVersion GetCurrentVersion()
		{
			WoWSyncVersion result = null;

			try
			{
				string verFile = WoWUtilities.GetWoWInstallPath() + relativePath + ".ver";
				string settingsFile = WoWUtilities.GetWoWInstallPath() + relativePath;

				if (!File.Exists(settingsFile) && File.Exists(verFile))
				{
					// settings file doesn't exist, but version file does

					_logger.Debug("{0}: Settings file {1} does not exist, but version file does.", System.Reflection.MethodBase.GetCurrentMethod().Name, settingsFile);
					return null;
				}

				if (File.Exists(settingsFile) && !File.Exists(verFile))
				{
					// settings file exists, but version file doesn't

					_logger.Debug("{0}: Settings file {1} exists, but version file does not.", System.Reflection.MethodBase.GetCurrentMethod().Name, settingsFile);
					WoWSyncVersion existing = new WoWSyncVersion(0, 0, 0, 0);
					existing.Write(relativePath);

					return existing;
				}

				// both files exist; create version from version file

				byte[] verData = File.ReadAllBytes(verFile);
				result = new WoWSyncVersion(Encoding.UTF8.GetString(verData));
			}
			catch (Exception e)
			{
				// A missing file or folder is an expected outcome here, so only other failures are
				// logged; every exception leaves result null.
				if (!((e is DirectoryNotFoundException) || (e is FileNotFoundException)))
				{ 
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}
			}

			return result;
		}

		private bool readVersion()
		{
			bool result = false;
			WoWSyncVersion existing = GetCurrentVersion();

			if (null != existing)
			{ 
				version = existing;
				result = true;
			}
			return result;
		}

		public bool writeData()
		{
			bool result = false;

			switch (type)
			{
				case WoWSyncFileStorageType.WoWFileStorageType_Plain:
					result = writePlainData();
					break;

				case WoWSyncFileStorageType.WoWFileStorageType_Zip:
					result = writeGzipData();
					break;
			}
			if (result)
			{
				// The overall result becomes the version write's, so writeData fails if the data
				// was written but the .ver file was not.
				result = version.Write(relativePath);
			}

			return result;
		}

		private bool writePlainData()
		{
			bool result = false;

			try
			{
				string fullPath = WoWUtilities.GetWoWInstallPath() + relativePath;
				_logger.Debug("{0}: File: [{1}]; data: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, fullPath, data.ToString());
				File.WriteAllBytes(fullPath, data);
				result = true;
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				result = false;
			}

			return result;
		}

		/// <summary>
		/// data is expected to hold gzip bytes as produced by readGzipData; it is decompressed in
		/// memory and the plain bytes are written to the settings file.
		/// </summary>
		private bool writeGzipData()
		{
			bool result = false;

			try
			{
				string fullPath = WoWUtilities.GetWoWInstallPath() + relativePath;
				using (var temp = new MemoryStream(data))
				using (var tempDecompressed = new MemoryStream())
				using (var gzip = new GZipStream(temp, CompressionMode.Decompress))
				{
					FileStream settingsFile = null;
					try
					{
						gzip.CopyTo(tempDecompressed);
						// OpenOrCreate, so a missing settings file is written decompressed too.
						settingsFile = new FileStream(fullPath, FileMode.OpenOrCreate);
						if (!tempDecompressed.Equals(settingsFile))
						{
							settingsFile.Close();
							// FileMode.Create truncates the file, so no tail of a longer earlier
							// file remains after the copy.
							settingsFile = new FileStream(fullPath, FileMode.Create);
							// CopyTo from gzip left the position at the end, so it is rewound
							// before copying out.
							tempDecompressed.Position = 0;
							tempDecompressed.CopyTo(settingsFile);
						}
						result = true;
					}
					catch (Exception e)
					{
						_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
						result = writePlainData();		// this is a plain file, so just write it as a plain file
					}
					finally
					{
						if (settingsFile != null)
						{
							settingsFile.Close();
						}
					}
				}
			}
			catch ( Exception e )
			{
				// Reached when data itself cannot be wrapped, such as a null array, and leaves
				// result false.
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
			}
			return result;
		}
	}
}
