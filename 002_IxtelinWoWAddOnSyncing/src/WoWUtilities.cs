/*
 * Static helpers that build paths inside the configured game install, test for them, and check
 * whether the game is running. The install path comes from
 * WoWSyncAddOnOrbweaver.WoWInstallationLocation, and "installed" means only that this value is
 * non-empty. The AddOns, add-on, loader and account getters return "" unless their folder exists,
 * so callers test for "" rather than null.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

using Ixtelin.Emily.Common;
using Ixtelin.WoWAddOnSyncing.Properties;

namespace Ixtelin.WoWAddOnSyncing
{
	public class WoWUtilities
	{
		protected static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The trailing backslash keeps folder paths built from these ending in a separator.
		/// </summary>
		private static string kWoWAddOnSubPath = @"Interface\AddOns\";
		private static string kWoWOrbweaverAddOnPrefix = @"IxtelinOrbweaver";
		private static string kWoWOrbweaverAddOnDeviceLoader = @"IxtelinOrbweaver_Loader";
		private static string kWoWNagaAddOnPrefix = @"Naga";
		public static string kWoWAccountSubPath = @"WTF\Account\";

		public static bool isWoWInstalled
		{
			get
			{
				bool result = false;

				try
				{
					// Only the setting's value is tested; the folder itself is not checked on
					// disk.
					result = ( "" != GetWoWInstallPath() );
				}
				catch ( Exception e )
				{
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}

				return result;
			}
		}

		/// <summary>
		/// Matches any running process whose executable path contains the install path; with no
		/// install path nothing matches. Processes whose module cannot be read keep the
		/// "&lt;unknown&gt;" name and never match.
		/// </summary>
		public static bool isWoWRunning
		{
			get
			{
				bool result = false;

				try
				{
					// The install path is read once for the whole scan.
					Process[] processlist = Process.GetProcesses();
					string wowPath = GetWoWInstallPath();

					foreach ( Process theprocess in processlist )
					{
						string filename = "<unknown>";

						try
						{
							filename = theprocess.MainModule.FileName;
						}
						catch ( Exception e )
						{
							_logger.Debug("{0}: {1}: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, theprocess.ProcessName, e);
						}

						if ( "" != wowPath && filename.Contains( wowPath ) )
						{
							result = true;
						}
						// There is no break after a match, so every process object is disposed.
						theprocess.Dispose();
					}
				}
				catch ( Exception e )
				{
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}

				return result;
			}
		}

		public static string GetWoWInstallPath()
		{
			return WoWSyncAddOnOrbweaver.WoWInstallationLocation;
		}

		public static bool isWoWOrbweaverAddOnInstalled
		{
			get
			{
				bool result = false;

				try
				{
					result = ( "" != GetWoWOrbweaverAddOnInstallPath() );
				}
				catch ( Exception e )
				{
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}

				return result;
			}
		}

		public static bool isWoWNagaAddOnInstalled
		{
			get
			{
				bool result = false;

				try
				{
					result = ( "" != GetWoWNagaAddOnInstallPath() );
				}
				catch ( Exception e )
				{
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}

				return result;
			}
		}

		public static string GetWoWAddOnInstallPath()
		{
			string addOnInstallPath	= "";
			if ( isWoWInstalled )
			{
				// Example: an install path of "D:\Game" gives "D:\Game\Interface\AddOns\"; if that
				// folder is missing, the result turns back into "".
				addOnInstallPath = Path.Combine(GetWoWInstallPath(), kWoWAddOnSubPath);
				if ( !Directory.Exists( addOnInstallPath ) )
				{
					addOnInstallPath = "";
				}
			}
			return addOnInstallPath;
		}

		/// <summary>
		/// Same pattern as GetWoWAddOnInstallPath, one level down, for the add-on's own folder.
		/// </summary>
		public static string GetWoWOrbweaverAddOnInstallPath()
		{
			string addOnInstallPath	= "";
			if ( isWoWInstalled )
			{
				addOnInstallPath = Path.Combine(GetWoWAddOnInstallPath(), kWoWOrbweaverAddOnPrefix);
				if ( !Directory.Exists( addOnInstallPath ) )
				{
					addOnInstallPath = "";
				}
			}
			return addOnInstallPath;
		}

		public static string GetWoWNagaAddOnInstallPath()
		{
			string addOnInstallPath	= "";
			if ( isWoWInstalled )
			{
				addOnInstallPath = Path.Combine(GetWoWAddOnInstallPath(), kWoWNagaAddOnPrefix);
				if ( !Directory.Exists( addOnInstallPath ) )
				{
					addOnInstallPath = "";
				}
			}
			return addOnInstallPath;
		}

		public static string GetWoWAccountPath()
		{
			string accountInstallPath = "";

			try
			{
				// A null install path makes Path.Combine throw; the catch leaves "",
				// Directory.Exists("") is false, and "" is returned.
				accountInstallPath = Path.Combine(GetWoWInstallPath(), kWoWAccountSubPath);
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
			}

			if ( !Directory.Exists( accountInstallPath ) )
			{
				accountInstallPath = "";
			}
			return accountInstallPath;
		}

		/// <summary>
		/// Splits on the install path text and drops empty pieces, so the leading empty piece
		/// disappears: "D:\Game\" and "D:\Game\WTF\a.lua" give "WTF\a.lua". A path that does not
		/// contain the install path comes back unchanged.
		/// </summary>
		public static string GetRelativePath(string fullPath)
		{
			string[] separator = { GetWoWInstallPath() };
			string[] pieces = fullPath.Split(separator, StringSplitOptions.RemoveEmptyEntries);
			// should only produce 2 pieces so just remove the first one
			return pieces[0];
		}

		/// <summary>
		/// The loader folder sits beside the add-on folder under AddOns and follows the same ""
		/// rule.
		/// </summary>
		public static string GetWoWOrbweaverAddOnDeviceLoaderPath()
		{
			string addOnInstallPath	= "";
			if ( isWoWInstalled )
			{
				addOnInstallPath = Path.Combine(GetWoWAddOnInstallPath(), kWoWOrbweaverAddOnDeviceLoader);
				if ( !Directory.Exists( addOnInstallPath ) )
				{
					addOnInstallPath = "";
				}
			}
			return addOnInstallPath;
		}

		/// <summary>
		/// BitConverter gives "0A-FF" for bytes 0x0A and 0xFF, which becomes "0AFF"; an empty array
		/// gives "" and null gives "&lt;null&gt;".
		/// </summary>
		public static string HexDump(byte[] bytes)
		{
			if (bytes == null)
			{
				return "<null>";
			}
			string s = BitConverter.ToString(bytes);
			return s.Replace("-", "");
		}
	}
}
