/*
 * Carries one file's bytes with the folder and name they belong to: readData loads Directory +
 * Name into data, and writeData writes data back to that same path. Each returns false and logs at
 * debug level rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;

using Ixtelin.Emily.Common;

namespace Ixtelin.WoWAddOnSyncing
{
	[Serializable]
	public class WoWSyncFile
	{
		protected static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public string Name { get; set; }
		public string Directory { get; set; }
		public byte[] data { get; set; }

		public WoWSyncFile(string path, string file)
		{
			Name = file;
			Directory = path;
		}

		public bool readData()
		{
			bool result = false;

			try
			{
				// Plain concatenation with no separator added, so Directory must end in one:
				// "D:\Game\" plus "a.lua" gives "D:\Game\a.lua".
				string filePath	= Directory + Name;
				data = System.IO.File.ReadAllBytes(filePath);
				result = true;
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				result = false;
			}

			return result;
		}

		public bool writeData()
		{
			bool result = false;

			try
			{
				string filePath = Directory + Name;
				System.IO.File.WriteAllBytes(filePath, data);
				result = true;
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				result = false;
			}

			return result;
		}
	}
}
