/*
 * Runs a background thread that, while a user is logged in, checks the add-on settings and starts
 * or stops the Orbweaver and Naga syncing; it also tracks which supported keypad is plugged in.
 * Init starts the thread, which subscribes to login and logout events, sets up a watcher on the
 * settings folder, then loops: it runs DoCheckUserSettings whenever a check is requested and every
 * required settings file exists, then sleeps on readytoRun. Watcher events and login request a
 * check through CheckForChangedUserSettings. Shutdown clears keepRunning, signals and joins, and
 * the thread's finally unsubscribes and stops all watching.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing.Properties;

namespace Ixtelin.WoWAddOnSyncing
{
	public class WoWSyncModule : ModuleBase
	{
		private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Static, so the chosen device is shared by every instance; it starts as the Orbweaver
		/// device until a device event says otherwise.
		/// </summary>
		private static uint activeDevice = Convert.ToUInt32(Resources.kOrbweaverDevice);
		/// <summary>
		/// Supported pids currently plugged in, each held at most once.
		/// </summary>
		private List<uint> pids = new List<uint>();
		private uint orbweaverPid = Convert.ToUInt32(Resources.kOrbweaverPid);
		private uint tartarusPid = Convert.ToUInt32(Resources.kTartarusPid);

		private Thread _wowThread;
		private IModuleController _controller;
		private ModuleInfo _moduleInfo;

		/// <summary>
		/// Auto-reset, so each Set releases one WaitOne; several Sets before the thread wakes give
		/// a single loop pass, which is enough because the request itself lives in the
		/// checkUserSettingsChange flag.
		/// </summary>
		private AutoResetEvent readytoRun { get; set; }

		private bool userIsLoggedIn = false;
		private FileSystemWatcher userSettingsWatcher = null;
		private WoWSyncAddOnOrbweaver orbweaverSync = null;
		private WoWSyncAddOnNaga nagaSync = null;
		private FileSystemWatcher addOnsFolderWatcher = null;

		/// <summary>
		/// Must run before Shutdown, which relies on readytoRun and _wowThread being set here.
		/// </summary>
		public override void Init(IModuleController controller, ModuleInfo moduleInfo)
		{
			_logger.Debug("{0}: Begin Init. WoWSyncModule loaded from {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, moduleInfo.DLLLoadPath);
			_controller = controller;
			_moduleInfo = moduleInfo;

			readytoRun = new AutoResetEvent(false);
			// Set before the thread starts, so the loop runs on its first test.
			keepRunning = true;
			readytoRun.Reset();

			_wowThread = new Thread(Run);
			_wowThread.Name = "WoWSyncOrbweaver";
			_wowThread.Start();

			_logger.Debug("{0}: Init completed", System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public override void Shutdown()
		{
			_logger.Debug("{0}: Begin shutdown", System.Reflection.MethodBase.GetCurrentMethod().Name);
			keepRunning = false;
			// Wakes the thread from WaitOne so it sees keepRunning false and leaves the loop.
			readytoRun.Set();
			// Blocks until the thread's finally blocks have unsubscribed and stopped the watchers.
			_wowThread.Join();
			_logger.Debug("{0}: Shutdown completed", System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public override void DeviceAdded(uint vid, uint pid, int handle)
		{
			_logger.Debug("{0}: Device added: vid [{1}] pid [{2}] handle [{3}]", System.Reflection.MethodBase.GetCurrentMethod().Name, vid, pid, handle);
			DoWowDeviceDetection(pid, true);
		}

		public override void DeviceRemoved(uint vid, uint pid, int handle)
		{
			_logger.Debug("{0}: Device removed: vid [{1}] pid [{2}] handle [{3}]", System.Reflection.MethodBase.GetCurrentMethod().Name, vid, pid, handle);
			DoWowDeviceDetection(pid, false);
		}

		/// <summary>
		/// Example: plugging in a Tartarus gives pids {Tartarus} and the Tartarus device; an
		/// Orbweaver plugged in next gives the Orbweaver device; removing the Orbweaver falls back
		/// to Tartarus; removing the Tartarus empties pids and leaves activeDevice unchanged.
		/// </summary>
		private void DoWowDeviceDetection(uint pid, bool bPlugged)
		{
			_logger.Debug("{0}: pid [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid);

			// Any other pid is only logged.
			if (pid == orbweaverPid || pid == tartarusPid)
			{
				bool alreadyPlugged = pids.Contains(pid);

				if (bPlugged)
				{
					if (!alreadyPlugged)
					{
						pids.Add(pid);
					}

					// The Orbweaver device wins whenever an Orbweaver is among the plugged pids.
					if (pid == orbweaverPid || pids.Contains(orbweaverPid))
					{
						activeDevice = Convert.ToUInt32(Resources.kOrbweaverDevice);
					}
					else
					{
						activeDevice = Convert.ToUInt32(Resources.kTartarusDevice);
					}
				}
				else
				{
					if (alreadyPlugged)
					{
						pids.Remove(pid);
					}

					// With nothing left plugged, the last chosen device stays in force.
					if (0 != pids.Count)
					{
						if (pids.Contains(orbweaverPid))
						{
							activeDevice = Convert.ToUInt32(Resources.kOrbweaverDevice);
						}
						else
						{
							activeDevice = Convert.ToUInt32(Resources.kTartarusDevice);
						}
					}
				}

				// Before the first settings check there is no sync object; DoCheckUserSettings
				// passes activeDevice to it once created. Read once, as a logout may drop it.
				WoWSyncAddOnOrbweaver sync = orbweaverSync;
				if (null != sync)
				{
					sync.SetActiveDevice(WoWSyncModule.activeDevice);
				}
			}
			_logger.Debug("{0}: activeDevice [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, WoWSyncModule.activeDevice);
		}

		/// <summary>
		/// The flag is set before the signal, so the woken loop sees the request.
		/// </summary>
		public void CheckForChangedUserSettings()
		{
			checkUserSettingsChange = true;
			readytoRun.Set();
		}

		/// <summary>
		/// True only when every one of the four named files exists in the settings folder; the loop
		/// stops at the first missing one.
		/// </summary>
		private bool CheckForAllSettingsFiles()
		{
			string[] requiredSettingsFiles = {	Resources.kWoWInstallationLocation,
													Resources.kShouldSaveWoWOrbweaverAddOnSettings,
													Resources.kAllowWoWOrbweaverAddOnUpdates,
													Resources.kAccounts
			};
			bool allExist = true;

			foreach (string filename in requiredSettingsFiles)
			{ 
				string settingsFile = Path.Combine(WoWSyncAddOnOrbweaver.WoWSyncSpec.FolderName, filename);
				if (!File.Exists(settingsFile))
				{
					allExist = false;
					break;			// if one isn't there, no reason to keep checking
				}
			}

			return allExist;
		}

		private bool keepRunning { get; set; }
		private bool checkUserSettingsChange { get; set; }

		private void Run()
		{
			try
			{ 
				_logger.Debug("{0}: Entering {1} thread", System.Reflection.MethodBase.GetCurrentMethod().Name, _wowThread.Name);

				MainStorage.Instance.LoginComplete += new LoginComplete(EmilyLoginHandler);
				MainStorage.Instance.LogoutBegin += new LogoutBegin(EmilyLogoutBegin);
				MainStorage.Instance.LogoutComplete += new LogoutComplete(EmilyLogoutComplete);

				// If a user is already logged in when the thread starts, the first loop pass runs
				// a check.
				userIsLoggedIn = ( null != MainStorage.Instance.CurrentUser );
				checkUserSettingsChange = userIsLoggedIn;
				SetupUserSetttingsFolderWatcher();

				try
				{
					_logger.Debug("{0}: Entering thread loop", System.Reflection.MethodBase.GetCurrentMethod().Name);

					while (keepRunning)
					{
						// When a file is missing the flag stays set, so the check is retried on
						// the next wake-up.
						if (checkUserSettingsChange && CheckForAllSettingsFiles())
						{
							// The watcher is silenced during the check, then re-enabled only if a
							// user is still logged in.
							userSettingsWatcher.EnableRaisingEvents = false;
							DoCheckUserSettings();
							userSettingsWatcher.EnableRaisingEvents = userIsLoggedIn;
						}
						readytoRun.WaitOne();
					}
				}
				catch ( Exception e )
				{
					_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
				}
				finally
				{
					_logger.Debug("{0}: Leaving thread loop", System.Reflection.MethodBase.GetCurrentMethod().Name);

					// Removing a newly built delegate works because delegates compare equal by
					// target and method.
					MainStorage.Instance.LoginComplete -= new LoginComplete(EmilyLoginHandler);
					MainStorage.Instance.LogoutBegin -= new LogoutBegin(EmilyLogoutBegin);
					MainStorage.Instance.LogoutComplete -= new LogoutComplete(EmilyLogoutComplete);

					// No watcher raises events after Shutdown; the next Init sets them up again.
					if (null != userSettingsWatcher)
					{
						userSettingsWatcher.Dispose();
					}
					if (null != addOnsFolderWatcher)
					{
						addOnsFolderWatcher.Dispose();
						// Cleared so a later check can create a new AddOns watcher.
						addOnsFolderWatcher = null;
					}
					if (null != orbweaverSync)
					{
						orbweaverSync.stopWatching();
					}
					if (null != nagaSync)
					{
						nagaSync.stopWatching();
					}
				}
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
			}
			finally
			{
				_logger.Debug("{0}: Leaving {1} thread", System.Reflection.MethodBase.GetCurrentMethod().Name, _wowThread.Name);
			}
		}

		/// <summary>
		/// Creates the settings folder when it is missing, then watches it with events raised only
		/// while a user is logged in. On any failure userSettingsWatcher stays null and the error
		/// is logged.
		/// </summary>
		private void SetupUserSetttingsFolderWatcher()
		{
			try
			{
				string watchPath = WoWSyncAddOnOrbweaver.WoWSyncSpec.FolderName;
				_logger.Debug("{0}: Preparing to watch folder [{1}] for user setting changes", System.Reflection.MethodBase.GetCurrentMethod().Name, watchPath );

				if ( !Directory.Exists( watchPath ) )
				{
					_logger.Debug("{0}: Folder [{1}] does not exist; attempting to create it", System.Reflection.MethodBase.GetCurrentMethod().Name, watchPath );
					try 
					{ 
						Directory.CreateDirectory(watchPath);
					}
					catch ( Exception e )
					{
						_logger.Debug("{0}: Unable to create folder [{1}]. Error: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, watchPath, e);
					}
				}
				if ( Directory.Exists( watchPath ) )
				{
					try
					{
						_logger.Debug("{0}: Found folder [{1}], calling [WatchFolder]", System.Reflection.MethodBase.GetCurrentMethod().Name, watchPath );
						userSettingsWatcher = WoWSyncAddOnOrbweaver.WatchFolder( watchPath, "", OnOrbweaverSettingsFolderChanged, OnOrbweaverSettingsFolderRenamed, true );
						userSettingsWatcher.EnableRaisingEvents = userIsLoggedIn;
						_logger.Debug("{0}: Created user settings watcher [{1}]; EnableRaisingEvents: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, userSettingsWatcher.Path, userSettingsWatcher.EnableRaisingEvents);
					}
					catch ( Exception e )
					{
						_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
					}
				}
				else
				{
					_logger.Debug("{0}: Folder [{1}] does not exist and could not be created", System.Reflection.MethodBase.GetCurrentMethod().Name, watchPath );
				}
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
			}
		}
	
		/// <summary>
		/// The sync runs only when the game is installed, an account folder exists, saving is
		/// enabled and the first account entry is not empty. Otherwise any existing sync stops
		/// watching. The Naga sync runs beside it when the game is installed, Naga saving is enabled
		/// and a Naga account is named.
		/// </summary>
		private void DoCheckUserSettings()
		{
			// Cleared before the check, so a request made during it runs another check, and a
			// failing check is not retried until the next change event.
			checkUserSettingsChange = false;
			try
			{
				bool userWantsToManageWoWAddOn = false;
				bool userWantsToManageNagaAddOn = false;

				if (WoWUtilities.isWoWInstalled)
				{
					_logger.Debug("{0}: WoW is installed", System.Reflection.MethodBase.GetCurrentMethod().Name);

					if (Directory.Exists(WoWUtilities.GetWoWAccountPath()))
					{
						_logger.Debug("{0}: Found a WoW account", System.Reflection.MethodBase.GetCurrentMethod().Name);

						if (WoWSyncAddOnOrbweaver.ShouldSaveOrbweaverSettings)
						{
							_logger.Debug("{0}: User wants to save WoW AddOn settings", System.Reflection.MethodBase.GetCurrentMethod().Name);

							// Length is tested first, so the first entry is read only when the
							// list is not empty.
							if (0 < WoWSyncAddOnOrbweaver.WoWAccountList.Length && "" != WoWSyncAddOnOrbweaver.WoWAccountList[0])
							{
								if (null == orbweaverSync)
								{
									// Created once and reused by later checks until logout drops
									// it.
									orbweaverSync = new WoWSyncAddOnOrbweaver(_controller, _moduleInfo);
								}

								_logger.Debug("{0}: Set active device", System.Reflection.MethodBase.GetCurrentMethod().Name);
								orbweaverSync.SetActiveDevice(activeDevice);

								_logger.Debug("{0}: Begin watching for changes to settings", System.Reflection.MethodBase.GetCurrentMethod().Name);
								orbweaverSync.startWatching();

								// Deleting the add-on folder triggers a check, which installs it again.
								string addOnsPath = WoWUtilities.GetWoWAddOnInstallPath();
								// Created at most once, and only when the AddOns folder exists,
								// since GetWoWAddOnInstallPath returns "" otherwise.
								if (null == addOnsFolderWatcher && "" != addOnsPath)
								{
									addOnsFolderWatcher = WoWSyncAddOnOrbweaver.WatchFolder(addOnsPath, "", OnWoWAddOnsFolderChanged, OnWoWAddOnsFolderRenamed, false);
								}
								if (null != addOnsFolderWatcher)
								{
									// Events follow the login state on every check, because logout
									// turns them off.
									addOnsFolderWatcher.EnableRaisingEvents = userIsLoggedIn;
								}

								_logger.Debug("{0}: Check for WoW AddOn Updates", System.Reflection.MethodBase.GetCurrentMethod().Name);
								orbweaverSync.UpdateOrbweaverAddOn();

								_logger.Debug("{0}: Transfer old keypad settings", System.Reflection.MethodBase.GetCurrentMethod().Name);
								// Keypad settings are moved for the first account in the list
								// only.
								orbweaverSync.TransferKeypadSettings(WoWSyncAddOnOrbweaver.WoWAccountList[0]);

								_logger.Debug("{0}: Check for updated settings", System.Reflection.MethodBase.GetCurrentMethod().Name);
								orbweaverSync.checkForUpdatedSettings();

								// Set only when the whole chain above ran; anything short of it
								// stops the Orbweaver sync below.
								userWantsToManageWoWAddOn = true;
							}
							else
							{
								_logger.Debug("{0}: No Blizzard account selected", System.Reflection.MethodBase.GetCurrentMethod().Name);
							}
						}
					}

					// Independent of the account folder and the Orbweaver settings, but still
					// inside the installed check.
					if (WoWSyncAddOnNaga.ShouldSaveNagaSettings && 0 < WoWSyncAddOnNaga.WoWAccountList.Length && "" != WoWSyncAddOnNaga.WoWAccountList[0])
					{
						if (null == nagaSync)
						{
							nagaSync = new WoWSyncAddOnNaga(_controller, _moduleInfo);
						}
						nagaSync.startWatching();
						nagaSync.UpdateNagaAddOn();
						nagaSync.checkForUpdatedSettings();
						userWantsToManageNagaAddOn = true;
					}
				}
				if (!userWantsToManageWoWAddOn)
				{
					// user doesn't want to manage the wow addon. stop watching for changes.

					if ( null != orbweaverSync )
					{
						orbweaverSync.stopWatching();
					}
				}
				if (!userWantsToManageNagaAddOn && null != nagaSync)
				{
					nagaSync.stopWatching();
				}
			}
			catch ( Exception e )
			{
				_logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
			}
		}

		/// <summary>
		/// Any change to any file in the settings folder requests a full check.
		/// </summary>
		private void OnOrbweaverSettingsFolderChanged(object source, FileSystemEventArgs e)
		{
			CheckForChangedUserSettings();
		}

		/// <summary>
		/// Renames in the settings folder are ignored.
		/// </summary>
		private void OnOrbweaverSettingsFolderRenamed(object source, RenamedEventArgs e)
		{
		}

		private void OnWoWAddOnsFolderChanged(object source, FileSystemEventArgs e)
		{
			// Only deletions request a check; created and changed entries in the AddOns folder are
			// ignored.
			switch (e.ChangeType)
			{
				case WatcherChangeTypes.Deleted:
					{
						_logger.Debug("{0}: {1} has been deleted; re-install the IxtelinOrbweaver AddOn; fullpath: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, e.Name, e.FullPath);
						CheckForChangedUserSettings();
						break;
					}
			}
		}

		private void OnWoWAddOnsFolderRenamed(object source, RenamedEventArgs e)
		{
			// Renames are only logged.
			switch (e.ChangeType)
			{
				case WatcherChangeTypes.Renamed:
					{
						_logger.Debug("{0}: [{1}] was renamed to [{2}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.OldFullPath, e.FullPath);
						break;
					}
			}
		}

		private void EmilyLoginHandler(IxtelinUser currentUser)
		{
			userIsLoggedIn = true;
			// With no settings watcher, login only sets the flag and requests no check.
			if (null != userSettingsWatcher)
			{
				userSettingsWatcher.EnableRaisingEvents = userIsLoggedIn;
				CheckForChangedUserSettings();
			}
		}

		private void EmilyLogoutBegin(IxtelinUser currentUser)
		{
		}

		/// <summary>
		/// Dropping both sync objects makes the first successful check after the next login build
		/// new ones; the AddOns watcher is kept but silenced until a check turns it on again.
		/// </summary>
		private void EmilyLogoutComplete()
		{
			userIsLoggedIn = false;
			if (null != userSettingsWatcher)
			{
				userSettingsWatcher.EnableRaisingEvents = userIsLoggedIn;
			}
			if (null != orbweaverSync)
			{
				orbweaverSync.stopWatching();
				orbweaverSync = null;
			}
			if (null != nagaSync)
			{
				nagaSync.stopWatching();
				nagaSync = null;
			}
			if (null != addOnsFolderWatcher)
			{
				addOnsFolderWatcher.EnableRaisingEvents = false;
			}
		}
	}
}
