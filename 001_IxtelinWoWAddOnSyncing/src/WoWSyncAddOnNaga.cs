/*
 * Keeps an add-on's saved-variables file in step between each configured account folder and a
 * cloud-backed NagaSettings store, and can install the add-on from an update archive already
 * downloaded. SetupAccountWatching creates a disabled FileSystemWatcher for each account
 * SavedVariables folder that exists, then picks a direction for the first sync: a non-empty store
 * is written out to disk, while an empty one is seeded from the local file. After that, watcher
 * events reach OnAccountFolderChanged, which sends data to writeNagaAddOnSettings (disk to cloud)
 * or readNagaAddOnSettings (cloud to disk). Both methods pause the watchers while they write to
 * disk, so their own writes are not fed back. The sync methods serialize on settingsLock, and the
 * static properties keep user options in the shared MainStorage singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Reflection;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing.Properties;
using Ionic.Zip;
using Ixtelin.Emily.Common;

namespace Ixtelin.WoWAddOnSyncing
{
    internal class WoWSyncAddOnNaga
    {
        /// <summary>
        /// Static logger shared by every instance and by the static properties; reflection supplies
        /// the declaring type as the log source.
        /// </summary>
        protected static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // User settings watching
        List<FileSystemWatcher> userSettingsWatcherList;
        /// <summary>
        /// Desired watcher state, set only by startWatching and stopWatching. _startWatching
        /// applies this value rather than true, so an internal pause never turns back on watchers
        /// the caller has stopped.
        /// </summary>
        bool userSettingsWatcherEnabled;

        private IModuleController Controller { get; set; }
        /// <summary>
        /// Module description from the host; performUpdate reads its DLLLoadPath.
        /// </summary>
        private ModuleInfo SyncModule { get; set; }

        /// <summary>
        /// Exposes the spec that holds the option flags and the account list, so other code can
        /// read the same settings.
        /// </summary>
        public static StorageSpecification WoWSyncSpec
        {
            get { return wowSyncSpec; }
        }

        /// <summary>
        /// Monitor used by the sync, check and start/stop helpers. Monitor locks are re-entrant, so
        /// checkForUpdatedSettings can hold the lock while SetupAccountWatching calls
        /// readNagaAddOnSettings, which takes it again on the same thread.
        /// </summary>
        private object settingsLock = new object();

        /// <summary>
        /// User-wide spec for the option settings (save flag, update flag, account list); loads
        /// never fall back to a backup, while saves may keep one.
        /// </summary>
        static StorageSpecification wowSyncSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.UserWide,
            Project = Storage_Project.IxtelinWoWSync,
            ProjectFolder = Resources.kWowSyncNagaStorageLocation,
            LoadPreference = Storage_LoadPreference.NoBackup,
            SavePreference = Storage_SavePreference.AllowBackup
        };
 		
        /// <summary>
        /// Per-user ProductUpdates folder; performUpdate expects the update archive to be here
        /// already, under the update's FileName.
        /// </summary>
        static StorageSpecification UpdateSpec = new StorageSpecification()
		{
			UserPreference = Storage_UserPreference.UserSpecific,
			Project = Storage_Project.IxtelinWoWSync,
			ProjectFolder = "ProductUpdates",
			LoadPreference = Storage_LoadPreference.NoBackup,
			SavePreference = Storage_SavePreference.NoBackup
		};

        /// <summary>
        /// Same folder as wowSyncSpec but saved without backups; used only for the stored
        /// installation location.
        /// </summary>
        static StorageSpecification wowInstallationSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.UserWide,
            Project = Storage_Project.IxtelinWoWSync,
            ProjectFolder = Resources.kWowSyncNagaStorageLocation,
            LoadPreference = Storage_LoadPreference.NoBackup,
            SavePreference = Storage_SavePreference.NoBackup
        };		


		// ---------------------------------------------------------------
		public WoWSyncAddOnNaga(IModuleController controller, ModuleInfo moduleInfo)
        {
            this.Controller = controller;
            this.SyncModule = moduleInfo;
            this.userSettingsWatcherList = new List<FileSystemWatcher>();

            // Setup failures are logged and swallowed, so construction always succeeds. The
            // watchers stay disabled either way until startWatching is called.
            try
            {
				SetupAccountWatching();
                // Set after setup so that any later _startWatching keeps the new watchers off
                // until a caller enables them.
                userSettingsWatcherEnabled = false;
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        // ---------------------------------------------------------------
        private void SetupAccountWatching()
		{
            // Rebuilds the watcher list and runs one initial sync per account. The constructor
            // calls it without the lock; checkForUpdatedSettings calls it while holding
            // settingsLock.
            _logger.Debug("{0}: Begin", System.Reflection.MethodBase.GetCurrentMethod().Name);
            NagaSettings nagaSettingsList = NagaSettings.LoadLatest();
            _logger.Debug("{0}: nagaSettingsList [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, nagaSettingsList);
            // Any stored entry makes the cloud the source. For example, one saved file gives a
            // Count of 1, so existing account folders are refreshed from the cloud instead of
            // uploading their local copies.
            bool userDataInCloud = 0 < nagaSettingsList.SettingData.Count;
            _logger.Debug("{0}: userDataInCloud [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, userDataInCloud);

			// Close existing watchers
            foreach (var watcher in this.userSettingsWatcherList)
            {
                // Old watchers are disabled and disposed before the list is cleared, so a rebuild
                // never leaves watchers from an earlier setup raising events.
                _logger.Debug("{0}: Disable folder watcher [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, watcher);
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            this.userSettingsWatcherList.Clear();

            // WoWAccountList gives at most one entry, the whole stored string, or none when
            // nothing is stored, in which case no watcher is created.
            foreach (var accountName in WoWAccountList)
            {
                _logger.Debug("{0}: Checking account [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, accountName);
                // Stays empty if building the path throws; Directory.Exists returns false for an
                // empty string, so that account is then skipped.
                string accountPath = "";
                try
                {
                    // AccountPath = ~/WoW/WTF/Account/<accountName>/SavedVariables
                    accountPath = Path.Combine(WoWUtilities.GetWoWAccountPath(), accountName, "SavedVariables");
                }
                catch (Exception maybeWeMessedUpAnEditAgain)
                {
                    _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, maybeWeMessedUpAnEditAgain);
                }
                _logger.Debug("{0}: accountPath [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, accountPath);

                // An account without a SavedVariables folder gets no watcher and no sync.
                if (Directory.Exists(accountPath))
                {
                    _logger.Debug("{0}: Exists: accountPath [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, accountPath);

					try
					{
						// Set up watching for individual account
						FileSystemWatcher fsWatch = WatchFolder(accountPath, WoWAddOnSyncing.Properties.Resources.kWoWNagaAddOnSettingsFilename, OnAccountFolderChanged, OnAccountFolderRenamed);
						// WatchFolder returns watchers disabled; they raise events only once
						// _startWatching runs with the enabled flag set.
						this.userSettingsWatcherList.Add(fsWatch);
		                _logger.Debug("{0}: Created user settings watcher [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, fsWatch);

                        // Here the cloud wins. readNagaAddOnSettings writes out every stored entry
                        // whose version is newer than the local one, whichever account this loop
                        // is on.
                        if (userDataInCloud)
                        {
                            _logger.Debug("{0}: Reading settings from cloud", System.Reflection.MethodBase.GetCurrentMethod().Name);
                            readNagaAddOnSettings();
                        }
                        else
		    			{
		                	// With an empty store, an existing local settings file seeds the
		                	// cloud; if the file is absent, neither side is touched.
		                	string localFilename = Path.Combine(accountPath, WoWAddOnSyncing.Properties.Resources.kWoWNagaAddOnSettingsFilename);
		    				if (File.Exists(localFilename))
		    				{
                                _logger.Debug("{0}: Writing settings to cloud", System.Reflection.MethodBase.GetCurrentMethod().Name);
		                		// Does nothing unless ShouldSaveNagaSettings is on.
		                		writeNagaAddOnSettings(localFilename);
		    				}
		    			}
					}
					catch (Exception exShadowplay)
					{
		                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exShadowplay);
					}
                }
                else
                {
                    _logger.Debug("{0}: Does NOT exist: accountPath [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, accountPath);
                }
            }
        }

        // ---------------------------------------------------------------
        public void startWatching()
        {
            // The flag is set first because _startWatching copies it into each watcher.
            userSettingsWatcherEnabled = true;
            _startWatching();
        }

        // ---------------------------------------------------------------
        private void _startWatching()
        {
            // The lock covers only the loop; the public methods write the flag outside it.
            lock (settingsLock)
            foreach (var watcher in userSettingsWatcherList)
            {
                watcher.EnableRaisingEvents = userSettingsWatcherEnabled;
            }
        }

        // ---------------------------------------------------------------
        public void stopWatching()
        {
            // Clearing the flag first means any internal _startWatching after a sync leaves the
            // watchers off.
            userSettingsWatcherEnabled = false;
            _stopWatching();
        }

        // ---------------------------------------------------------------
        private void _stopWatching()
        {
            lock (settingsLock)
            foreach (var watcher in userSettingsWatcherList)
            {
                // Disables events without touching the flag, so _startWatching can later restore
                // the caller's chosen state.
                watcher.EnableRaisingEvents = false;
            }
        }

        // ---------------------------------------------------------------
        private void OnAccountFolderChanged(object source, FileSystemEventArgs e)
        {
            // Specify what is done when a file is changed, created, or deleted.
            _logger.Debug("File: " + e.FullPath + " " + e.ChangeType);

            // file changed; sync with server
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                // Write to cloud file
                writeNagaAddOnSettings(e.FullPath);
            }

            // A deletion calls readNagaAddOnSettings, which writes cloud entries to disk when the
            // local version is missing or older. Created events also arrive here but match neither
            // branch, so they are only logged.
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                // Reset in case edited
                readNagaAddOnSettings();
            }
        }

        // ---------------------------------------------------------------
        private void OnAccountFolderRenamed(object source, RenamedEventArgs e)
        {
            // Specify what is done when a file is renamed.
            Console.WriteLine("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
            // Renames are only reported; no sync runs for them.
            _logger.Debug("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
        }

        // ---------------------------------------------------------------
        private void OnAddOnsFolderChanged(object source, FileSystemEventArgs e)
        {
            // Specify what is done when a file is changed, created, or deleted.
            _logger.Debug("File: " + e.FullPath + " " + e.ChangeType);
        }

        // ---------------------------------------------------------------
        private void OnAddOnsFolderRenamed(object source, RenamedEventArgs e)
        {
            // Specify what is done when a file is renamed.
            Console.WriteLine("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
            // The AddOns-folder handlers only log; they take no other action.
            _logger.Debug("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
        }

        // ---------------------------------------------------------------
        public void checkForUpdatedSettings()
		{
            // Re-reads the store and rebuilds the watchers under the lock, then applies the
            // enabled flag so the new watchers are switched on if watching is active.
            lock (settingsLock)
            {
                SetupAccountWatching();
                _startWatching();
            }
		}

        // ---------------------------------------------------------------
        private void readNagaAddOnSettings()
        {
            // Cloud to disk: for each stored file, writes the cloud copy to the game folder when
            // there is no local version or the local one compares lower.
            lock (settingsLock)
            {
				try
				{
	                _logger.Debug("{0}: Read settings from Ixtelin cloud", System.Reflection.MethodBase.GetCurrentMethod().Name);
	                // Fetch settings from cloud:
	                NagaSettings nagaSettingsList = NagaSettings.LoadLatest();
	                // Watchers pause before any file is written, so the writes do not raise
	                // Changed events that would push the same data straight back to the cloud. The
	                // finally block restores them even when loading or writing fails.
	                _stopWatching();
	                foreach (var storage in nagaSettingsList.SettingData.Values)
	                {
		                _logger.Debug("{0}: Check settings version number for: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, storage.relativePath);
		                WoWSyncVersion currentVersion = storage.GetCurrentVersion();
		                if (currentVersion == null || currentVersion.Compare(storage.version) < 0)
		                {
	                        if (null == currentVersion)
	                        {
	                            _logger.Debug("{0}: No local version; assume cloud has newest version and write it out", System.Reflection.MethodBase.GetCurrentMethod().Name);
	                        }
	                        else
	                        {
		                        _logger.Debug("{0}: Cloud has newer version (Cloud: {1}, Local: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, storage.version.ToString(), currentVersion.ToString());
	                        }

							try
							{
			                    _logger.Debug("{0}: Writing settings to WoW filesystem ({1})", System.Reflection.MethodBase.GetCurrentMethod().Name, storage.relativePath);
			                    // A false result or an exception from writeData is only logged, so
			                    // one failed file does not stop the remaining entries.
			                    if (storage.writeData())
								{
			                        _logger.Debug("{0}: Successfully wrote settings to WoW filesystem.", System.Reflection.MethodBase.GetCurrentMethod().Name);
			                    }
			                    else
								{
			                        _logger.Debug("{0}: Failed to write settings to WoW filesystem.", System.Reflection.MethodBase.GetCurrentMethod().Name);
								}
							}
	                        catch (Exception wroteBadAndShouldFeelBad)
	                        {
		                        _logger.Debug("{0}: Failed to write settings to WoW filesystem. {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, wroteBadAndShouldFeelBad);
	                        }
                        }
		                else
		                {
	                        _logger.Debug("{0}: Local has newer or same version (Cloud: {1}, Local: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, storage.version.ToString(), currentVersion.ToString());
						}
	                }
				}
	            catch (Exception cloudFail)
	            {
	                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, cloudFail);
				}
				finally
				{
	                // Restores the caller's watching state rather than forcing the watchers on.
	                _startWatching();
				}
            }
        }

        // ---------------------------------------------------------------
        /// <summary>
        /// Write Addon settings to Cloud
        /// </summary>
        /// <param name="path">Full path of settings file</param>
        private void writeNagaAddOnSettings(string path)
        {
            // Disk to cloud for one changed file. It runs only while ShouldSaveNagaSettings is on,
            // and every failure is logged rather than thrown.
            lock (settingsLock)
            {
                try
                {
                    if (ShouldSaveNagaSettings)
                    {
                        NagaSettings nagaSettingsList = NagaSettings.LoadLatest();
                        // <path> = WowInstallPath + relativePath
                        var splitPath = path.Split(new string[] { WoWUtilities.GetWoWInstallPath() }, StringSplitOptions.RemoveEmptyEntries);
                        // The key is whatever follows the install path. If the install path were
                        // C:\Game and the path C:\Game\WTF\a.lua, the first piece is \WTF\a.lua. A
                        // path that does not contain the install path comes back whole. A path
                        // equal to it leaves no pieces, so [0] throws into the outer catch.
                        string relativePath = splitPath[0];

    					try
    					{
    	                    WoWSyncFileStorage storage;
    	                    if (!nagaSettingsList.SettingData.ContainsKey(relativePath))
    	                    {
    	                        storage = new WoWSyncFileStorage(relativePath);
    	                        storage.version = new WoWSyncVersion(0, 0, 0, 1);
    	                        storage.type = WoWSyncFileStorageType.WoWFileStorageType_Plain;
    	                        storage.relativePath = relativePath;
    	                    }
    	                    else
    	                    {
    	                        storage = nagaSettingsList[relativePath];
    	                    }
    	                    storage.type = WoWSyncFileStorageType.WoWFileStorageType_Plain;
    	                    // Nothing is saved unless readData succeeds; otherwise the loaded
    	                    // store is left unchanged.
    	                    if (storage.readData())
    	                    {
    	                        // Each successful upload raises the stored version.
    	                        storage.version.bump();
    	                        // Assigning through the NagaSettings indexer saves the whole store
    	                        // to its default file immediately.
    	                        nagaSettingsList[relativePath] = storage;
    	                        // writeData runs with the watchers paused, so this write-back does
    	                        // not re-enter the method through a Changed event.
    	                        _stopWatching();
    	                        storage.writeData();
    	                        _startWatching();
    	                    }
    	                }
    	                catch (Exception brieflyTurnedLemon)
    	                {
    	                    _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, brieflyTurnedLemon);
    	                }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                }
            }
        }

        // ---------------------------------------------------------------
        private WoWSyncVersion nagaAddOnVersion()
        {
            WoWSyncVersion version = null;

            // Reads the add-on's TOC file; a missing file throws to the caller, since nothing here
            // catches it.
            var nagaVersionFilepath = Path.Combine(WoWUtilities.GetWoWNagaAddOnInstallPath(), WoWAddOnSyncing.Properties.Resources.kWoWNagaAddOnTOCFilename);
            var filelines = File.ReadAllLines(nagaVersionFilepath);
            string[] wordsToMatch = new[] { "##", "Version:" };
            // A line matches when its space-separated words include both ## and Version:. For
            // example, "## Version: 1.2.3" splits into ##, Version: and 1.2.3 and matches, while
            // "##Version: 1.2.3" and "## Version:1.2.3" do not.
            var matchingLines =
                filelines
                .Select(setting => new { setting, words = setting.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) })
                .Where(b => b.words.Distinct().Intersect(wordsToMatch).Count() == wordsToMatch.Count())
                .Select(b => (string)b.setting);
            // Exactly one matching line is required; none or several leave the result null. The
            // text between the first colon and any second colon becomes the version, so the
            // example passes " 1.2.3" with its leading space.
            if (1 == matchingLines.Count())
            {
                foreach (var matchLine in matchingLines)
                {
                    var settingsBits = matchLine.Split(new[] { ':' });
                    version = new WoWSyncVersion(settingsBits[1]);
                }
            }

            return version;
        }

        // ---------------------------------------------------------------
        private IxtelinUpdate nagaUpdateAddOnInfo()
        {
            IxtelinUpdate updateInfo = null;

            try
            {
                // A probe carrying only the name finds the matching entry in the current updater
                // work list. The explicit cast and any lookup failure land in the catch, which
                // logs and returns null.
                IxtelinUpdate compareUpdate = new IxtelinUpdate();
                compareUpdate.Name = "Naga WoW AddOn";
                updateInfo = (IxtelinUpdate)Ixtelin.Storage.UpdaterWorkList.Current.FindItem(compareUpdate).UpdateItem;
                if (null == updateInfo)
                {
                    _logger.Debug("{0}: No WoW update found", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            return updateInfo;
        }

        // ---------------------------------------------------------------
		private bool performUpdate(IxtelinUpdate updateInfo)
		{
            // Becomes true only when extraction, and the installer if there is one, finish without
            // an exception; a null updateInfo is logged and returns false.
            bool result = false;

			if (null != updateInfo)
			{
				_logger.Debug("{0}:    "
					 + "Using updateInfo:"
					 + "\r  Display name: {1}"
					 + "\r  Download URL: {2}"
					 + "\r  Filename: {3}"
					 + "",
					 System.Reflection.MethodBase.GetCurrentMethod().Name,
					 updateInfo.DisplayName,
					 updateInfo.DownloadURL,
					 updateInfo.FileName
				);

				var pluginFolderPath = System.IO.Path.GetDirectoryName(SyncModule.DLLLoadPath);
				var targetFilename = updateInfo.FileName;
				var addOnInstallPath = WoWUtilities.GetWoWAddOnInstallPath();

				// The archive must already be in the ProductUpdates folder; nothing here fetches
				// DownloadURL, which is only logged.
				var srcPath = System.IO.Path.Combine(UpdateSpec.FolderName, targetFilename);
				var dstPath = addOnInstallPath;

                _logger.Debug("{0}: " + "Install AddOn. srcPath: [{1}], dstPath: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, srcPath, dstPath);
                try
                {
					_logger.Debug("{0}: Reading [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, srcPath);
					// The using covers the whole if/else, so the archive stays open until
					// extraction, or the installer process, finishes.
					using (ZipFile zip = ZipFile.Read(srcPath))
					if (String.IsNullOrWhiteSpace(updateInfo.CompressedLaunchApp))
					{
						_logger.Debug("{0}: Extracting to [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, dstPath);
						// With no installer name, the archive is unpacked straight into the add-on
						// folder, overwriting existing files.
						zip.ExtractAll(dstPath, ExtractExistingFileAction.OverwriteSilently);
						_logger.Debug("{0}: Extraction completed successfully", System.Reflection.MethodBase.GetCurrentMethod().Name);
					}
					else
					{
						// With an installer, the archive goes to a fixed temp folder that is
						// deleted first so files from an earlier run are not mixed in. A failed
						// delete is rethrown to the outer catch and the update reports false.
						var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WoWAddOnUpdater");
						if (System.IO.Directory.Exists(tempPath))
						{
							try
							{
								System.IO.Directory.Delete(tempPath, true);
							}
                            catch (Exception deleteEx)
							{
								_logger.Debug("{0}: Failed to delete: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, tempPath);
                                throw deleteEx;
							}
						}
						_logger.Debug("{0}: Extracting to [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, tempPath);
						zip.ExtractAll(tempPath, ExtractExistingFileAction.OverwriteSilently);
						_logger.Debug("{0}: Launch AddOn installer: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, updateInfo.CompressedLaunchApp);
						ProcessStartInfo startInfo = new ProcessStartInfo();
						// The installer name is taken relative to the extracted folder, and it
						// runs there with no window and no shell.
						startInfo.FileName = System.IO.Path.Combine(tempPath, updateInfo.CompressedLaunchApp);
						startInfo.Arguments = "";
						startInfo.CreateNoWindow = true;
                        startInfo.ErrorDialog = false;
						startInfo.UseShellExecute = false;
						startInfo.WorkingDirectory = tempPath;

						using (Process launchedProcess = Process.Start(startInfo))
						{
							_logger.Debug("{0}: Installer successfully launched", System.Reflection.MethodBase.GetCurrentMethod().Name);
							_logger.Debug("{0}: Waiting for installer to complete", System.Reflection.MethodBase.GetCurrentMethod().Name);
							// Blocks the calling thread until the installer exits; its exit code
							// is logged but does not change the result.
							launchedProcess.WaitForExit();
							_logger.Debug("{0}: Installer completed with exit code: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, launchedProcess.ExitCode);
						}
					}
			        result = true;
                }
                catch (Exception wtf)
                {
		            _logger.Debug("{0}: Failed to install AddOn: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, wtf);
                }
			}
            else
		    {
			    _logger.Debug("{0}: No valid udpate information (updateInfo == null).", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            return result;
		}

        // ---------------------------------------------------------------
        public void UpdateNagaAddOn()
        {
			try
			{
				// Only a missing add-on is installed; an installed one is left as it is, with no
				// version check, and performUpdate's result is not examined here.
				if (WoWUtilities.isWoWNagaAddOnInstalled)
				{
			        _logger.Debug("{0}: Naga AddOn is installed.", System.Reflection.MethodBase.GetCurrentMethod().Name);
				}
				else
				{
			        _logger.Debug("{0}: Naga AddOn is NOT installed; attempt to install it", System.Reflection.MethodBase.GetCurrentMethod().Name);
					var updateInfo = nagaUpdateAddOnInfo();
					performUpdate(updateInfo);
				}
			}
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
			}
        }

        // ---------------------------------------------------------------
        public static bool ShouldSaveNagaSettings
        {
            get
            {
                int shouldSaveVal = 0;
                try
                {
                    // Stored as an integer; any value other than 1 reads as false, and a read
                    // failure is logged.
                    Singleton<MainStorage>.Instance.ReadSetting(wowSyncSpec, Resources.kShouldSaveWoWNagaAddOnSettings, out shouldSaveVal);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to get [shouldSaveNagaSettings] from storage: {0}", ex);
                }
                return (1 == shouldSaveVal) ? true : false;
            }
            set
            {
                // true is written as 1 and false as 0; a storage failure is only logged.
                int shouldSaveVal = value ? 1 : 0;
                try
                {
                    Singleton<MainStorage>.Instance.WriteSetting(wowSyncSpec, Resources.kShouldSaveWoWNagaAddOnSettings, shouldSaveVal);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to set [shouldSaveNagaSettings] to storage: {0}", ex);
                }
            }
        }

        // ---------------------------------------------------------------
        public static string WoWInstallationLocation
        {
            get
            {
                string installationLocation = "";
                try
                {
                    string storedString = "";
                    Singleton<MainStorage>.Instance.ReadSetting(wowInstallationSpec, Resources.kWoWInstallationLocation, out storedString);
                    // A null stored value becomes an empty string, so callers never get null.
                    if (storedString != null) installationLocation = storedString;
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to get [WoWInstallationLocation] from storage: {0}", ex);
                }
                return installationLocation;
            }
            set
            {
                string saveInstallationLocation = value;
                try
                {
                    // Kept under wowInstallationSpec, which saves without a backup.
                    Singleton<MainStorage>.Instance.WriteSetting(wowInstallationSpec, Resources.kWoWInstallationLocation, saveInstallationLocation);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to set [WoWInstallationLocation] to storage: {0}", ex);
                }
            }
        }

        // ---------------------------------------------------------------
        public static string[] WoWAccountList
        {
            get
            {
                // Defaults to an empty array when nothing is stored or reading fails.
                string[] accountList = new string[] { };
                string joinedAccountString = "";
                try
                {
                    Singleton<MainStorage>.Instance.ReadSetting(wowSyncSpec, Resources.kAccounts, out joinedAccountString);
                    if (joinedAccountString != null)
                    {
                        // The stored string is returned whole as the single element and is not
                        // split, so a stored "A,B" yields one entry, "A,B".
                        accountList = new string[] { joinedAccountString };
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to get [{0}] from storage: {1}", Resources.kAccounts, ex);
                }
                return accountList;
            }
            set
            {
                // Only the first element is stored. A null or empty array throws here, before the
                // try, so that exception reaches the caller.
                var dataToStore = value[0];
                try
                {
                    Singleton<MainStorage>.Instance.WriteSetting(wowSyncSpec, Resources.kAccounts, dataToStore);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to set [{0}] to storage: {1}", Resources.kAccounts, ex);
                }
            }
        }

        // ---------------------------------------------------------------
        public static bool AllowNagaAddOnUpdating
        {
            get
            {
                int shouldSaveVal = 0;
                try
                {
                    // Same 1/0 integer encoding as ShouldSaveNagaSettings, under its own key.
                    Singleton<MainStorage>.Instance.ReadSetting(wowSyncSpec, Resources.kAllowWoWNagaAddOnUpdates, out shouldSaveVal);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to get [allowNagaAddOnUpdating] from storage: {0}", ex);
                }
                return (1 == shouldSaveVal) ? true : false;
            }
            set
            {
                int shouldSaveVal = value ? 1 : 0;
                try
                {
                    Singleton<MainStorage>.Instance.WriteSetting(wowSyncSpec, Resources.kAllowWoWNagaAddOnUpdates, shouldSaveVal);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Failed to set [allowNagaAddOnUpdating] to storage: {0}", ex);
                }
            }
        }

        // ---------------------------------------------------------------
        public static FileSystemWatcher WatchFolder(
			string folder,
            string filter,
            FileSystemEventHandler changedHandler,
			RenamedEventHandler renamedHandler,
            bool includeSubdirs = true
				 )
        {
            // Null is returned only if the FileSystemWatcher constructor throws; a later failure
            // returns the partly configured watcher, because all errors are only logged.
            FileSystemWatcher folderWatcher = null;

            try
            {
                folderWatcher = new FileSystemWatcher();
                folderWatcher.Path = folder;
                _logger.Debug("{0}: Folder [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, folder);

                // Watch for changes in file names, directory names and LastWrite times.
                folderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                _logger.Debug("{0}: NotifyFilter [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, folderWatcher.NotifyFilter);

                // Only watch specific file if filter is set
                if (null != filter && "" != filter)
                {
                    // With a null or empty filter the watcher keeps its default, which reports
                    // every file in the folder and, when includeSubdirs is true, in its
                    // subfolders.
                    folderWatcher.Filter = filter;
                    _logger.Debug("{0}: File filter [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, folderWatcher.Filter);
                }
                else
                {
                    _logger.Debug("{0}: File filter [<None requested>]", System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // Watch Subdirectories too
                folderWatcher.IncludeSubdirectories = includeSubdirs;
                _logger.Debug("{0}: Watch subdirectories [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, folderWatcher.IncludeSubdirectories
                    );

                // Add event handlers.
                folderWatcher.Changed += new FileSystemEventHandler(changedHandler);
                // Created and Deleted share the changed handler, which tells them apart by
                // ChangeType.
                folderWatcher.Created += new FileSystemEventHandler(changedHandler);
                folderWatcher.Deleted += new FileSystemEventHandler(changedHandler);
                folderWatcher.Renamed += new RenamedEventHandler(renamedHandler);

                // Disable Watcher
                folderWatcher.EnableRaisingEvents = false;

                // The watcher is returned disabled; the caller must turn on EnableRaisingEvents,
                // as _startWatching does.
                _logger.Debug("{0}: Completed", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            return folderWatcher;
        }

    }   // WoWSyncAddOnNaga
}
