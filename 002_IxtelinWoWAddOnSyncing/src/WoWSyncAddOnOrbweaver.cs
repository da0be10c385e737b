/*
 * Keeps the settings files in each configured account's SavedVariables folder in step with a
 * cloud-backed settings store, and rewrites a device-selection line in two loader files. The
 * constructor calls SetupAccountWatching, which disposes any old watchers, then runs SyncAccount
 * for each stored account: one disabled FileSystemWatcher is created per CloudFiles name, and
 * SyncAddonSetting reconciles that file at once by comparing local and cloud versions. Watchers
 * raise events only after startWatching sets userSettingsWatcherEnabled, because every sync pauses
 * them with _stopWatching and restores them through _startWatching, which applies that flag.
 * settingsLock serializes syncs and watcher toggling, and the static activeAcctPath and
 * activeAddOnPath are shared by all instances. The class also installs the add-on from a
 * downloaded zip when it is missing, and it exposes static properties that persist flags and paths
 * through MainStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Ixtelin.Storage;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;

using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.WoWAddOnSyncing.Properties;
using Ionic.Zip;

namespace Ixtelin.WoWAddOnSyncing
{
    class WoWSyncAddOnOrbweaver
    {
        
        /// <summary>
        /// Static, so it is shared by all instances and by the static properties below; the
        /// logger's type is taken through reflection from the declaring type.
        /// </summary>
        protected static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Settings
        private static StorageSpecification wowSyncSpec = new StorageSpecification
        {
            UserPreference = Storage_UserPreference.AllUsers,
            Project = Storage_Project.ProjectNone,
            ProjectFolder = Resources.kWowSyncOrbweaverStorageLocation,
            LoadPreference = Storage_LoadPreference.LoadLocal,
            SavePreference = Storage_SavePreference.SaveToGlobal
        };

        private IModuleController Controller { get; set; }
        /// <summary>
        /// Only DLLLoadPath is read from this, in performUpdate.
        /// </summary>
        private ModuleInfo SyncModule { get; set; }

        /// <summary>
        /// Read-only access to the same specification that ShouldSaveOrbweaverSettings,
        /// WoWAccountList and AllowOrbweaverAddOnUpdating use for their reads and writes.
        /// </summary>
        public static StorageSpecification WoWSyncSpec
        {
            get { return WoWSyncAddOnOrbweaver.wowSyncSpec; }
        }

        /// <summary>
        /// Holds one watcher per cloud file name for each account whose SavedVariables folder
        /// exists; SetupAccountWatching disposes and rebuilds the whole list.
        /// </summary>
        private List<FileSystemWatcher> userSettingsWatcherList;
        /// <summary>
        /// The state the caller wants; _startWatching applies it, so when a sync ends while
        /// watching is off, the watchers are not switched back on.
        /// </summary>
        private bool userSettingsWatcherEnabled;
        /// <summary>
        /// Every path that reads or writes settings, or toggles watchers, takes this lock. C# locks
        /// are re-entrant, so the nested locking in checkForUpdatedSettings, SyncAddonSetting and
        /// _stopWatching on one thread does not deadlock.
        /// </summary>
        private object settingsLock = new object();

        /// <summary>
        /// This field initializer runs before the constructor body, so a non-numeric resource value
        /// throws out of the constructor instead of reaching its catch.
        /// </summary>
        private uint activeDevice = Convert.ToUInt32(Resources.kOrbweaverDevice);
        /// <summary>
        /// Static and shared across instances: the last account folder whose loader file was
        /// rewritten. SetActiveDevice reuses it, and it stays null until SetDeviceActive succeeds
        /// once.
        /// </summary>
        private static string activeAcctPath = null;
        /// <summary>
        /// Static: the last add-on device loader folder whose file was rewritten; a rewrite happens
        /// only when this changes or the device changes.
        /// </summary>
        private static string activeAddOnPath = null;

        /// <summary>
        /// Rebuilt on every access from a comma-separated resource, with each piece trimmed; for
        /// example "a.lua, b.lua" gives ["a.lua", "b.lua"].
        /// </summary>
        private string[] CloudFiles
        { 
            get 
            {
                string[] retArray;
                string cloudinfo = Resources.kWoWOrbweaverAddOnSettingsFilename;
                string[] arr = cloudinfo.Split(',');
                retArray = Array.ConvertAll(arr, p => p.Trim());
                return retArray;
            }
        }

        /// <summary>
        /// Builds the account watchers and runs a first reconciliation for each file. Any exception
        /// is logged rather than thrown, which can leave the watcher list partly filled.
        /// </summary>
        public WoWSyncAddOnOrbweaver(IModuleController controller, ModuleInfo moduleInfo)
        {
            Controller = controller;
            SyncModule = moduleInfo;
            userSettingsWatcherList = new List<FileSystemWatcher>();
            try
            {
                SetupAccountWatching();
                // The watchers were already created disabled, and the bool field defaults to
                // false, so the _startWatching calls made during setup keep them off; watching
                // begins only after startWatching.
                userSettingsWatcherEnabled = false;
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        // Set up watching
        // Read in the current config from Core
        private void SetupAccountWatching()
        {
            _logger.Debug("{0}: Begin", MethodBase.GetCurrentMethod().Name);

            OrbweaverSettings orbweaverSettings = OrbweaverSettings.LoadLatest();
            // Old watchers are disabled and disposed before the list is cleared, so they raise no
            // events while the new set is built.
            foreach (FileSystemWatcher watcher in userSettingsWatcherList)
            {
                _logger.Debug("{0}: Disable folder watcher [{1}]", MethodBase.GetCurrentMethod().Name, watcher.Path);
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            userSettingsWatcherList.Clear();

            // The stored account list holds at most one account, so this loop runs zero or one
            // time.
            string[] accts = WoWSyncAddOnOrbweaver.WoWAccountList;
            foreach (string a in accts)
                SyncAccount(orbweaverSettings, a);
        }

        private void SyncAccount(OrbweaverSettings settings, string account)
        {
            try
            {
                _logger.Debug("{0}: Synching account [{1}]", MethodBase.GetCurrentMethod().Name, account);
                string wowAccountPath = Path.Combine(WoWUtilities.GetWoWAccountPath(), account, "SavedVariables");
                string wowAccountRelPath = Path.Combine(WoWUtilities.kWoWAccountSubPath, account, "SavedVariables");
 
                // A missing folder means no watchers for this account until a later
                // SetupAccountWatching call finds it.
                if (!Directory.Exists(wowAccountPath))
                {
                    _logger.Debug("{0}: Account path {1} does not exist.", MethodBase.GetCurrentMethod().Name, wowAccountPath);
                    return;
                }

                // Passing false rewrites the loader files only on first use, or when the folder
                // differs from the one remembered in the static paths.
                SetDeviceActive(wowAccountPath, false);
 
                /* Setup account folder watchers so changes
                * to saved variables files get picked up and 
                * synched with the server */
                foreach (string s in this.CloudFiles)
                {
                    // The file name is used as the watcher filter. Subdirectories are included by
                    // WatchFolder's default, and the watcher comes back disabled.
                    FileSystemWatcher watcher = WatchFolder(wowAccountPath, s, OnAccountFolderChanged, OnAccountFolderRenamed);
                    userSettingsWatcherList.Add(watcher);
                    _logger.Debug("{0}: Created account path watcher [{1}]", MethodBase.GetCurrentMethod().Name, watcher.Path);

                    // To start off, make sure settings are up to date (cloud vs local)
                    string fullpath = Path.Combine(wowAccountPath, s);
                    // Initial reconciliation without a version bump: whichever side holds the
                    // newer version wins, and a file that exists only in the cloud is written to
                    // disk.
                    SyncAddonSetting(fullpath);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Exception caught synching acount: \n{1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Copies the old-named settings file to the new name only when the new file is absent.
        /// SyncAddonSetting runs on the old path first, so a cloud copy may be written to disk and
        /// then copied, even when no old file existed locally before the call.
        /// </summary>
        public void TransferKeypadSettings(string account)
        {
            try
            {
                _logger.Debug("{0}: Checking for old addon settings.", MethodBase.GetCurrentMethod().Name);
                string wowAccountPath = Path.Combine(WoWUtilities.GetWoWAccountPath(), account, "SavedVariables");
                string path = Path.Combine(wowAccountPath, Resources.kWoWOrbweaverAddOnSettingsFilenameOld);
                string newpath = Path.Combine(wowAccountPath, Resources.kWoWOrbweaverAddOnSettingsFilenameNew);
                if (!File.Exists(newpath))
                {
                    SyncAddonSetting(path);
                    if (File.Exists(path))
                    {
                        _logger.Debug("{0}: Copying Orbweaver settings to new Addon:\nSource: {1}\nDest: {2}",
                            MethodBase.GetCurrentMethod().Name, path, newpath);
                        // File.Copy without overwrite; the destination was confirmed absent just
                        // above. A file created in between would throw, and the catch below would
                        // log it.
                        File.Copy(path, newpath);
                    }
                    else
                        _logger.Debug("{0}: No settings transfer required: No old settings file found", MethodBase.GetCurrentMethod().Name);
                }
                else
                    _logger.Debug("{0}: No settings transfer required: New settings file exists", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Exception caught transfering keypad settings: \n{1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Records the wish to watch before enabling, so later syncs keep the watchers on when they
        /// call _startWatching.
        /// </summary>
        public void startWatching()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            userSettingsWatcherEnabled = true;
            _startWatching();
        }

        /// <summary>
        /// The lock has no braces and covers the foreach. Each watcher is set to the stored flag
        /// rather than forced on.
        /// </summary>
        private void _startWatching()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            lock (settingsLock)
            foreach(FileSystemWatcher watcher in userSettingsWatcherList)
            {
                _logger.Debug("{0}: path [{1}] -> [{2}]", MethodBase.GetCurrentMethod().Name, watcher.Path, userSettingsWatcherEnabled);
                watcher.EnableRaisingEvents = userSettingsWatcherEnabled;
            }
        }

        /// <summary>
        /// Clears the flag first, so a sync that finishes afterwards leaves the watchers off.
        /// </summary>
        public void stopWatching()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            userSettingsWatcherEnabled = false;
            _stopWatching();
        }

        /// <summary>
        /// Leaves userSettingsWatcherEnabled unchanged, so a following _startWatching restores
        /// whatever state was in effect before the pause.
        /// </summary>
        private void _stopWatching()
        {
            _logger.Debug("{0}", MethodBase.GetCurrentMethod().Name);
            lock (settingsLock)
            foreach (FileSystemWatcher watcher in userSettingsWatcherList)
            {
                _logger.Debug("{0}: path [{1}] -> [{2}]", MethodBase.GetCurrentMethod().Name, watcher.Path, false);
                watcher.EnableRaisingEvents = false;
            }
        }

        /// <summary>
        /// WatchFolder routes Created, Changed and Deleted events here. Created events match
        /// neither branch and are only logged.
        /// </summary>
        private void OnAccountFolderChanged(object source, FileSystemEventArgs e)
        {
            _logger.Debug("{0}: File: {1} {2}", MethodBase.GetCurrentMethod().Name, e.FullPath, e.ChangeType);

            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                // A Changed event counts as a local edit. The local version is bumped before
                // comparing, so the edit is pushed to the cloud when the bumped version compares
                // newer.
                this.SyncAddonSetting(e.FullPath, true);
                string filePath = Path.GetDirectoryName(e.FullPath);
                // Passing true forces the loader file in this account folder and the add-on loader
                // file to be rewritten with the current device, even when the paths are unchanged.
                SetDeviceActive(filePath, true);
            }
            else if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                // This will cause a new setting file to be written
                // (IF our cloud sync is still enabled)
                this.SyncAddonSetting(e.FullPath);
            }
        }

        /// <summary>
        /// Renames are only written to the console and the log; they trigger no sync.
        /// </summary>
        private void OnAccountFolderRenamed(object source, RenamedEventArgs e)
        {
            Console.WriteLine("{0}: File: {1} renamed to {2}", MethodBase.GetCurrentMethod().Name, e.OldFullPath, e.FullPath);
            _logger.Debug("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);

        }

        private void OnAddOnsFolderChanged(object source, FileSystemEventArgs e)
        {
            _logger.Debug("File: " + e.FullPath + " " + e.ChangeType);
        }

        private void OnAddOnsFolderRenamed(object source, RenamedEventArgs e)
        {
            Console.WriteLine("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
            _logger.Debug("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);
        }

        /// <summary>
        /// Re-reads the stored settings and rebuilds every account watcher under the lock. Each
        /// per-file sync restores the watchers through _startWatching, so the new watchers are
        /// enabled when watching was on.
        /// </summary>
        public void checkForUpdatedSettings()
        {
            lock (settingsLock)
            this.SetupAccountWatching();
        }

        /// <summary>
        /// Reconciles a file without bumping its local version; used by the initial sync, the
        /// deletion handler and the settings transfer.
        /// </summary>
        private void SyncAddonSetting(string path)
        {
            SyncAddonSetting(path, false);
        }

        /// <summary>
        /// Chooses a direction from the local and cloud versions. It does nothing when neither
        /// version exists or both are equal, writes the cloud data to disk when the local version
        /// is missing or older, and reads the disk file into the store when the cloud version is
        /// missing or older. Watchers are paused while this runs, so writing the file does not
        /// trigger this method again.
        /// </summary>
        private void SyncAddonSetting(string path, bool bumpLocalVersion)
        {
            try
            {
            lock (settingsLock)
            {
                // The early return sits inside the try, so the finally still calls _startWatching.
                if (!WoWSyncAddOnOrbweaver.ShouldSaveOrbweaverSettings)
                {
                    _logger.Debug("{0}: Cloud sync disabled", MethodBase.GetCurrentMethod().Name);
                    return;
                }

                _logger.Debug("{0}: Sync settings from {1} with Cloud", MethodBase.GetCurrentMethod().Name, path);
                _logger.Debug("{0}: Read settings from Ixtelin cloud", MethodBase.GetCurrentMethod().Name);
                // Get wowfs for settings_file
                OrbweaverSettings orbweaverSettings = OrbweaverSettings.LoadLatest();

                // The relative path is the key used both in the settings store and for the version
                // written back.
                string relativeFilePath = WoWUtilities.GetRelativePath(path);

                // Stop watching to prevent loop when writing settings
                _stopWatching();

                // Check if in Cloud
                WoWSyncFileStorage wowfs = orbweaverSettings[relativeFilePath];
                // A file unknown to the cloud gets a fresh storage object for the same relative
                // path, so a local version can still be read and pushed.
                if (null == wowfs)
                {
                    _logger.Debug("{0}: Setting {1} not found in Cloud", MethodBase.GetCurrentMethod().Name, relativeFilePath);
                    wowfs = new WoWSyncFileStorage(relativeFilePath);
                }

                // Check if on local disk
                WoWSyncVersion localVersion = wowfs.GetCurrentVersion();
                // The bump is applied to localVersion itself and saved for this path before the
                // comparison below, so an edit whose version matched the cloud copy can now
                // compare as newer.
                if (bumpLocalVersion)
                {
                    localVersion.bump();
                    localVersion.Write(relativeFilePath);
                }

                WoWSyncVersion cloudVersion = new WoWSyncVersion(9999, 9999, 9999, 9999);
                // The cloud version is null when the store has no entry for this path; otherwise
                // it is the version held by the stored entry.
                cloudVersion = ((null == orbweaverSettings[relativeFilePath]) ? null : wowfs.version);

                _logger.Debug("{0}: Local Version: {1}.  Cloud Version: {2}", MethodBase.GetCurrentMethod().Name,
                    (null == localVersion ? "not found" : localVersion.ToString()),
                    (null == cloudVersion ? "not found" : cloudVersion.ToString()));

                // When neither side has a version, nothing is written in either direction.
                if ((null == localVersion) && (null == cloudVersion))
                {
                    // No current settings found locally or in the cloud
                    _logger.Debug("{0}: No local or cloud version found.  Ignoring.", MethodBase.GetCurrentMethod().Name);
                }
                else if (null == localVersion)
                {
                    _logger.Debug("{0}: No local version found.  Synching from cloud.", MethodBase.GetCurrentMethod().Name);
                    // Writes the cloud contents into the local file; the cloud entry is left as it
                    // was.
                    bool success = wowfs.writeData();
                    _logger.Debug("{0}: Writing settings to WoW {1}", MethodBase.GetCurrentMethod().Name, (true == success) ? "succeeded" : "failed");
                }
                else if (null == cloudVersion)
                {
                    _logger.Debug("{0}: No  cloud version found.  Synching to Cloud.", MethodBase.GetCurrentMethod().Name);
                    // A failed read returns before anything is stored; the finally still restarts
                    // the watchers.
                    if (false == wowfs.readData())
                    {
                        _logger.Debug("{0}: Failed to read data from: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);
                        return;
                    }

                    // The newly read entry is stored under the same relative key through the
                    // settings indexer.
                    orbweaverSettings[relativeFilePath] = wowfs;
                }
                else if (localVersion == cloudVersion)
                {
                    _logger.Debug("{0}: Cloud and local versions are the same.  No action taken", MethodBase.GetCurrentMethod().Name, localVersion);
                }
                else if (localVersion > cloudVersion)
                {
                    _logger.Debug("{0}: Local version is newer.  Synching to Cloud", MethodBase.GetCurrentMethod().Name);
                    if (false == wowfs.readData())
                    {
                        _logger.Debug("{0}: Failed to read data from: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);
                        return;
                    }
                    // Make sure we update the version
                    wowfs.version = localVersion;
                    // The entry carries the local version, so a later comparison finds the two
                    // sides equal and takes no action.
                    orbweaverSettings[relativeFilePath] = wowfs;
                    _logger.Debug("{0}: Cloud updated with new version.", MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    _logger.Debug("{0}: Cloud version is newer.  Synching from the Cloud", MethodBase.GetCurrentMethod().Name);
                    // The cloud copy overwrites the local file while the watchers are paused, so
                    // the write is not taken as a new local edit.
                    bool success = wowfs.writeData();
                    _logger.Debug("{0}: Writing settings to WoW {1}", MethodBase.GetCurrentMethod().Name, (true == success) ? "succeeded" : "failed");
                }
            } // lock (settingsLock)
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Exception synching settings with the cloud:\n{1}", MethodBase.GetCurrentMethod().Name, e);
            }
            finally
            {
                // Runs after every exit path, including the early returns and exceptions, and
                // re-enables the watchers only if userSettingsWatcherEnabled is set.
                _startWatching();
            }

        }

        /// <summary>
        /// Rewrites the device line in two loader files: one in the add-on device loader folder and
        /// one in the given account folder. Each file is rewritten when its remembered path is
        /// empty, when the path differs, or when devicechanged is true; the static paths are
        /// updated first.
        /// </summary>
        private void SetDeviceActive(string path, bool devicechanged)
        {
            try
            {
                // Devices.lua changes
                string DeviceLoaderPath = WoWUtilities.GetWoWOrbweaverAddOnDeviceLoaderPath();
                // When the add-on loader folder is missing, the method returns before the account
                // folder is handled as well.
                if (!Directory.Exists(DeviceLoaderPath))
                {
                    _logger.Debug("{0}: DeviceLoader path {1} does not exist.", MethodBase.GetCurrentMethod().Name, DeviceLoaderPath);
                    return;
                }
                string DeviceListFile = Path.Combine(DeviceLoaderPath, Resources.kWowSyncOrbweaverDeviceLoader);
 
                // On first use the add-on loader file is rewritten unconditionally and its folder
                // is remembered.
                if (String.IsNullOrEmpty(activeAddOnPath))
                {
                    activeAddOnPath = DeviceLoaderPath;
                    ModifyDeviceLoader(DeviceListFile);
                }
                else
                {
                    if (!activeAddOnPath.Equals(DeviceLoaderPath) || devicechanged)
                    {
                        activeAddOnPath = DeviceLoaderPath;
                        
                        ModifyDeviceLoader(DeviceListFile);
                    }
                }

                // SavedVariables Changes
                if (!Directory.Exists(path))
                {
                    _logger.Debug("{0}: DeviceLoader path {1} does not exist.", MethodBase.GetCurrentMethod().Name, path);
                    return;
                }
                // The account loader file has the same file name as the add-on loader file but
                // sits in the SavedVariables folder.
                string AcctDeviceListFile = Path.Combine(path, Resources.kWowSyncOrbweaverDeviceLoader);

                if (String.IsNullOrEmpty(activeAcctPath))
                {
                    activeAcctPath = path;
                    ModifyDeviceLoader(AcctDeviceListFile);
                }
                else
                {
                    // Without a device change, a repeat call for the same account folder skips
                    // this rewrite.
                    if (!activeAcctPath.Equals(path) || devicechanged)
                    {
                        activeAcctPath = path;

                        ModifyDeviceLoader(AcctDeviceListFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Exception when trying to set active device:\n{1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Reads every line into memory, then truncates and rewrites the file. Any line containing
        /// the active-device key is replaced by the key, " = " and the device number; for example,
        /// with device 3, a line "  KEY = 1" becomes "KEY = 3", and leading text is dropped. Other
        /// lines are copied unchanged, and line endings become the platform default.
        /// </summary>
        private void ModifyDeviceLoader(string path)
        {
            try
            {
                // A missing file is only logged; no file is created.
                if (!File.Exists(path))
                {
                    _logger.Debug("{0}: File {1} does not exist.", MethodBase.GetCurrentMethod().Name, path);
                    return;
                }
                string line;
                List<string> filelines = new List<string>();
                using (StreamReader file = new StreamReader(path))
                {

                    while ((line = file.ReadLine()) != null)
                    {
                        filelines.Add(line);
                    }
                    file.Close();
                }
                using (StreamWriter file = new StreamWriter(path))
                {
                    while (filelines.Count != 0)
                    {
                        // Only the first line in the list is looked at; it is written and then
                        // removed, so the loop ends when every line has been written once, in the
                        // original order.
                        if (filelines.ElementAt(0).Contains(Resources.kWowSyncOrbweaverDeviceActive))
                        {
                            // The key resource text becomes part of the format string, so the
                            // device number replaces the {0} placeholder.
                            file.WriteLine(Resources.kWowSyncOrbweaverDeviceActive + " = {0}", activeDevice.ToString());
                        }
                        else
                        {
                            file.WriteLine(filelines.ElementAt(0));
                        }
                        filelines.Remove(filelines.ElementAt(0));
                    }
                    file.Close();
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Exception when trying to read/write device loader:\n{1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Setting the same device again does nothing. A new device is written to the loader files
        /// only while cloud sync is enabled.
        /// </summary>
        public void SetActiveDevice(uint device)
        {
            if (this.activeDevice != device)
            {
                this.activeDevice = device;
                if (WoWSyncAddOnOrbweaver.ShouldSaveOrbweaverSettings)
                {
                    // This reuses the static account path. If no account has been synced yet it is
                    // null, so only the add-on loader file is rewritten, and
                    // Directory.Exists(null) returns false before the account step.
                    SetDeviceActive(activeAcctPath, true);
                }
            }
        }

        /// <summary>
        /// Pulls cloud copies down: for each stored entry except the old-named file, the cloud data
        /// is written to disk when the local version is missing or older than the cloud version.
        /// Nothing is pushed to the cloud from here.
        /// </summary>
        private void readOrbweaverAddOnSettings()
        {
            lock (settingsLock)
            {
                try
                {
                    _logger.Debug("{0}: Read settings from Ixtelin cloud", MethodBase.GetCurrentMethod().Name);

                    // Get all the dictionaries.
                    OrbweaverSettings orbweaverSettings = OrbweaverSettings.LoadLatest();

                    // Stop watching to prevent loop when writing settings
                    _stopWatching();

                    // Check if we have the latest settings
                    foreach (WoWSyncFileStorage wowfs in orbweaverSettings.SettingData.Values)
                    {
                        // Entries for the old settings file name are skipped, so only new-named
                        // files are written out.
                        if (wowfs.relativePath.EndsWith(Resources.kWoWOrbweaverAddOnSettingsFilenameOld))
                        {
                            _logger.Debug("{0}: Skpping deprecated Orbweaver addon", MethodBase.GetCurrentMethod().Name);
                            continue;
                        }

                        _logger.Debug("{0}: Check settings version number for: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);

                        // A null local version is treated as older than any cloud version.
                        WoWSyncVersion localVersion = wowfs.GetCurrentVersion();

                        // Check if expected "path" exists
                        // If we failed to read data from local disk or localVersion is older, then write the data from the dictionary

                        if (null == localVersion || localVersion.Compare(wowfs.version) < 0)
                        {
                            if (null == localVersion)
                            {
                                _logger.Debug("{0}: No local version; assume cloud has newest version and write it out", MethodBase.GetCurrentMethod().Name);
                            }
                            else
                            {
                                _logger.Debug("{0}: Cloud has newer version (Cloud: {1}, Local: {2}",
                                    MethodBase.GetCurrentMethod().Name, wowfs.version.ToString(), localVersion.ToString());
                            }

                            // The inner try keeps one failed write from stopping the loop over the
                            // remaining entries.
                            try
                            {
                                _logger.Debug("{0}: Writing settings to WoW filesystem ({1})", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);

                                if (wowfs.writeData())
                                {
                                    _logger.Debug("{0}: Successfully wrote settings to WoW filesystem.", MethodBase.GetCurrentMethod().Name);
                                }
                                else
                                {
                                    _logger.Debug("{0}: Failed to write settings to WoW filesystem.", MethodBase.GetCurrentMethod().Name);
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Debug("{0}: Failed to write settings to WoW filesystem. {1}", MethodBase.GetCurrentMethod().Name, e);
                            }
                        }
                        else
                        {
                            // With an equal or newer local version the local file is left
                            // untouched.
                            _logger.Debug("{0}: Local has newer or same version (Cloud: {1}, Local: {2}",
                                MethodBase.GetCurrentMethod().Name, wowfs.version.ToString(), localVersion.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
                }
                finally
                {
                    // Resume watching for further changes on the account settings
                    _startWatching();
                }
            } // lock (settingsLock)
        }

        /// <summary>
        /// Pushes one disk file into the store with a bumped version, then writes the entry back to
        /// disk with watchers paused. It does nothing when cloud sync is disabled. The lock has no
        /// braces and covers only the outer try.
        /// </summary>
        private void writeOrbweaverAddOnSettings(string path)
        {
            _logger.Debug("{0}: Save settings from {1} to Cloud", MethodBase.GetCurrentMethod().Name, path);
            if (WoWSyncAddOnOrbweaver.ShouldSaveOrbweaverSettings)
            {
                lock (settingsLock)
                try
                {
                    // Load the settings from the cloud
                    OrbweaverSettings orbweaverSettings = OrbweaverSettings.LoadLatest();
                    _logger.Debug("{0}: Got the latest settings", MethodBase.GetCurrentMethod().Name);

                    WoWSyncFileStorage wowfs;
                    // The relative key is the first non-empty piece left after splitting on the
                    // install path; for example, install "C:\G" and path "C:\G\WTF\x.lua" give
                    // "\WTF\x.lua", with its leading separator. A path that does not contain the
                    // install path is kept whole.
                    string[] sarr = { WoWUtilities.GetWoWInstallPath() };
                    string[] parr = path.Split(sarr, System.StringSplitOptions.RemoveEmptyEntries);
                    string relpath = parr[0];

                    try
                    {
                        _logger.Debug("{0}: Relative path to wow: {1}", MethodBase.GetCurrentMethod().Name, relpath);
                        if (!orbweaverSettings.SettingData.ContainsKey(relpath))
                        {
                            _logger.Debug("{0}: Creating new wowfs", MethodBase.GetCurrentMethod().Name);

                            // A path not yet in the store gets a new entry keyed by the computed
                            // relative path.
                            wowfs = new WoWSyncFileStorage(relpath);
                        }
                        else
                        {
                            _logger.Debug("{0}: Found existing wowfs", MethodBase.GetCurrentMethod().Name);
                            wowfs = orbweaverSettings[relpath];
                        }

                        // update the wowfs with the file contents of this wow file at path .. *filepath
                        wowfs.type = Ixtelin.WoWAddOnSyncing.WoWSyncFileStorageType.WoWFileStorageType_Plain;
                        // The entry is marked as plain before reading, whatever type it had
                        // before.
                        if (wowfs.readData())
                        {
                            _logger.Debug("{0}: Successfully read data from: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);

                            // Update checksum/version on WoW filesystem
                            wowfs.version.bump();

                            // Write out to the configuration dictionary
                            orbweaverSettings[relpath] = wowfs;

                            // The bump and the store update happen before the file is written
                            // back, so the disk copy and the cloud entry carry the same version.
                            _logger.Debug("{0}: Writing data after bumping version number: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);

                            // Stop watching to prevent loop when writing settings
                            _stopWatching();

                            // Write updated local version
                            wowfs.writeData(); // No need to save the account data, since its being watched, fileChanged will get called

                            // Resume watching
                            _startWatching();
                        }
                        else
                        {
                            _logger.Debug("{0}: Failed to read data from: {1}", MethodBase.GetCurrentMethod().Name, wowfs.relativePath);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
                }
            } // lock (settingsLock)
        }

        /// <summary>
        /// Looks up the update work item by a fixed display name. Any exception, including one from
        /// the lookup, is logged, and null is returned.
        /// </summary>
        private IxtelinUpdate orbweaverUpdateAddOnInfo()
        {
            IxtelinUpdate updateInfo = null;

            try
            {
                IxtelinUpdate item = new IxtelinUpdate();
                item.Name = "Orbweaver WoW AddOn";
                updateInfo = UpdaterWorkList.Current.FindItem(item).UpdateItem;

                if (null == updateInfo)
                {
                    _logger.Debug("{0}: No WoW update found", MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }

            return updateInfo;
        }

        /// <summary>
        /// The FolderName of this specification is the folder where the downloaded update archive
        /// is expected, under its FileName.
        /// </summary>
        private static StorageSpecification UpdateSpec = new StorageSpecification
        {
            UserPreference = Storage_UserPreference.UserOnly,
            Project = Storage_Project.ProjectNone,
            ProjectFolder = "ProductUpdates",
            LoadPreference = Storage_LoadPreference.LoadLocal,
            SavePreference = Storage_SavePreference.SaveNowhere
        };

        /// <summary>
        /// Installs from the update archive in one of two ways. With no CompressedLaunchApp, the
        /// zip is extracted straight into the add-on install folder. Otherwise it is extracted into
        /// a temp folder, and the named program is run there and waited on. The method returns true
        /// only when these steps finish without an exception; the installer's exit code is logged
        /// but does not change the result.
        /// </summary>
        private bool performUpdate(IxtelinUpdate updateInfo)
        {
            // Flag when we do install the AddOn
            Object myLock = new Object();
            bool bUpdateDone = false;
            bool bFilesExtracted = false;
            string srcPath;
            string dstPath;

            if (null != updateInfo)
            {
                _logger.Debug("{0}: Using updateInfo:\r  Display name: {1}\r  Download URL: {2}\r  Filename: {3}",
                    MethodBase.GetCurrentMethod().Name, updateInfo.DisplayName, updateInfo.DownloadURL, updateInfo.FileName);

                string sdkLoadPath = Path.GetDirectoryName(SyncModule.DLLLoadPath);

                // Local name of file we're using (requivalent of URL filename)
                string filename = updateInfo.FileName;

                // Where we're going to put the extracted contents
                dstPath = WoWUtilities.GetWoWAddOnInstallPath();

                srcPath = Path.Combine(UpdateSpec.FolderName, filename);

                _logger.Debug("{0}: Install AddOn. srcPath: [{1}], dstPath: [{2}]",
                    MethodBase.GetCurrentMethod().Name, srcPath, dstPath);

                // The lock object is created inside this call, so each call locks its own object.
                lock (myLock)
                {
                    try
                    {
                        _logger.Debug("{0}: Reading [{1}]", MethodBase.GetCurrentMethod().Name, srcPath);

                        // The using has no braces and covers the whole if/else, so the archive
                        // stays open until extraction, or the installer run, has finished.
                        using (ZipFile zf = ZipFile.Read(srcPath))
                        if (string.IsNullOrWhiteSpace(updateInfo.CompressedLaunchApp))
                        {
                            _logger.Debug("{0}: Extracting to [{1}]", MethodBase.GetCurrentMethod().Name, dstPath);
                            // Existing add-on files are overwritten without a prompt.
                            zf.ExtractAll(dstPath, ExtractExistingFileAction.OverwriteSilently);
                            _logger.Debug("{0}: Extraction completed successfully", MethodBase.GetCurrentMethod().Name);
                        }
                        else
                        {
                            // The temp updater folder is deleted first so files from an earlier
                            // run are not mixed in. A failed delete is rethrown to the outer
                            // catch, which makes the method return false.
                            string updaterPath = Path.Combine(Path.GetTempPath(), "WoWAddOnUpdater");
                            if (Directory.Exists(updaterPath))
                            {
                                try
                                {
                                    Directory.Delete(updaterPath, true);
                                }
                                catch (Exception e)
                                {
                                    _logger.Debug("{0}: Failed to delete: [{1}]", MethodBase.GetCurrentMethod().Name, updaterPath);
                                    throw e;
                                }
                            }
                            _logger.Debug("{0}: Extracting to [{1}]", MethodBase.GetCurrentMethod().Name, updaterPath);
                            zf.ExtractAll(updaterPath, ExtractExistingFileAction.OverwriteSilently);

                            // Launch the exe file that's in the ZFile
                            _logger.Debug("{0}: Launch AddOn installer: [{1}]", MethodBase.GetCurrentMethod().Name, updateInfo.CompressedLaunchApp);

                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            // The program name is taken as a path relative to the extracted
                            // folder, and the program runs with that folder as its working
                            // directory.
                            startInfo.FileName = Path.Combine(updaterPath, updateInfo.CompressedLaunchApp);
                            startInfo.Arguments = "";
                            startInfo.CreateNoWindow = true;
                            startInfo.ErrorDialog = false;
                            startInfo.UseShellExecute = false;
                            startInfo.WorkingDirectory = updaterPath;

                            using (Process myProcess = Process.Start(startInfo))
                            {
                                _logger.Debug("{0}: Installer successfully launched", MethodBase.GetCurrentMethod().Name);
                                _logger.Debug("{0}: Waiting for installer to complete", MethodBase.GetCurrentMethod().Name);
                                // Blocks the calling thread until the installer exits.
                                myProcess.WaitForExit();
                                _logger.Debug("{0}: Installer completed with exit code: [{1}]", MethodBase.GetCurrentMethod().Name, myProcess.ExitCode);
                            }

                        }
                        // Reached only when no step above threw.
                        bUpdateDone = true;
                    }
                    catch (Exception e)
                    {
                        _logger.Debug("{0}: Failed to install AddOn: {1}", MethodBase.GetCurrentMethod().Name, e);
                    }

                } // lock (myLock)
            }
            else
            {
                _logger.Debug("{0}: No valid udpate information (updateInfo == null).", MethodBase.GetCurrentMethod().Name);
            }

            return bUpdateDone;
        }

        /// <summary>
        /// Installs only when the add-on is not already detected; an installed add-on is left
        /// alone. All exceptions are logged and not rethrown.
        /// </summary>
        public void UpdateOrbweaverAddOn()
        {
            try
            {
                if (true == WoWUtilities.isWoWOrbweaverAddOnInstalled)
                {
                    _logger.Debug("{0}: AddOn is installed.", MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    _logger.Debug("{0}: Orbweaver AddOn is NOT installed; attempt to install it", MethodBase.GetCurrentMethod().Name);

                    // Find our entry in the work list and get the IxtelinUpdate.
                    IxtelinUpdate updateInfo = orbweaverUpdateAddOnInfo();

                    performUpdate(updateInfo);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// True only when the stored integer is 1. A missing setting, any other value, or a failed
        /// read gives false.
        /// </summary>
        public static bool ShouldSaveOrbweaverSettings
        {
            get
            {
                int ret = 0;

                try
                {
                    MainStorage.Instance.ReadSetting<int>(wowSyncSpec, Resources.kShouldSaveWoWOrbweaverAddOnSettings, out ret);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to get [shouldSaveOrbweaverSettings] from storage: {0}", e);
                }

                if (1 == ret)
                    return true;

                return false;
            }

            set
            {
                // Stored as 1 or 0 so the getter's comparison with 1 holds; a failed write is only
                // logged.
                int val = (true == value) ? 1 : 0;

                try
                {
                    MainStorage.Instance.WriteSetting<int>(wowSyncSpec, Resources.kShouldSaveWoWOrbweaverAddOnSettings, val);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to set [shouldSaveOrbweaverSettings] to storage: {0}", e);
                }
            }
        }

        /// <summary>
        /// Same storage folder as wowSyncSpec, but SaveNowhere, so writes through this
        /// specification follow that save preference.
        /// </summary>
        static StorageSpecification wowInstallationSpec = new StorageSpecification
        {
            UserPreference = Storage_UserPreference.AllUsers,
            Project = Storage_Project.ProjectNone,
            ProjectFolder = Resources.kWowSyncOrbweaverStorageLocation, // Single folder for all accounts on a given machine (account.battle.net registration location)
            LoadPreference = Storage_LoadPreference.LoadLocal,
            SavePreference = Storage_SavePreference.SaveNowhere
        };

        /// <summary>
        /// Returns an empty string when nothing is stored or the read fails, so callers never
        /// receive null from the getter.
        /// </summary>
        public static string WoWInstallationLocation
        {
            get
            {
                string val = "";

                try
                {
                    string iLoc;
                    MainStorage.Instance.ReadSetting<string>(wowInstallationSpec, Resources.kWoWInstallationLocation, out iLoc);

                    if (null != iLoc)
                        val = iLoc;
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to get [WoWInstallationLocation] from storage: {0}", e);
                }

                return val;
            }

            set
            {
                try
                {
                    MainStorage.Instance.WriteSetting<string>(wowInstallationSpec, Resources.kWoWInstallationLocation, value);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to set [WoWInstallationLocation] to storage: {0}", e);
                }
            }
        }

        /// <summary>
        /// The store holds a single account string, so the getter returns either an empty array or
        /// an array of one element.
        /// </summary>
        public static string[] WoWAccountList
        {
            get
            {
                string [] retArray = new string[0];
                string account = "";

                try
                {
                    MainStorage.Instance.ReadSetting<string>(wowSyncSpec, Resources.kAccounts, out account);

                    if (null != account)
                        retArray = new string[]{ account };
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to get [{0}] from storage: {1}", Resources.kAccounts, e);
                }

                return retArray;
            }

            set
            {
                // Read outside the try, so an empty array throws to the caller; elements after the
                // first are not stored.
                string account = value[0];

                try
                {
                    MainStorage.Instance.WriteSetting<string>(wowSyncSpec, Resources.kAccounts, account);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to set [{0}] to storage: {1}", Resources.kAccounts, e);
                }
            }
        }

        /// <summary>
        /// Follows the same 1-or-0 integer convention as ShouldSaveOrbweaverSettings: only a stored
        /// 1 reads as true.
        /// </summary>
        public static bool AllowOrbweaverAddOnUpdating
        {
            get
            {
                int ret = 0;

                try
                {
                    MainStorage.Instance.ReadSetting<int>(wowSyncSpec, Resources.kAllowWoWOrbweaverAddOnUpdates, out ret);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to get [allowOrbweaverAddOnUpdating] from storage: {0}", e);
                }

                if (1 == ret)
                    return true;

                return false;
            }

            set
            {
                int val = (true == value) ? 1 : 0;

                try
                {
                    MainStorage.Instance.WriteSetting<int>(wowSyncSpec, Resources.kAllowWoWOrbweaverAddOnUpdates, val);
                }
                catch (Exception e)
                {
                    _logger.Debug("Failed to set [allowOrbweaverAddOnUpdating] to storage: {0}", e);
                }
            }
        }

        /// <summary>
        /// Builds a watcher for one folder and filter, with Changed, Created and Deleted all sent
        /// to changedHandler and renames sent to renamedHandler. An exception is logged and
        /// whatever watcher exists so far is returned, which is null only if the constructor itself
        /// failed.
        /// </summary>
        public static FileSystemWatcher WatchFolder(string folder, string filter, FileSystemEventHandler changedHandler, RenamedEventHandler renamedHandler, bool includeSubdirs = true)
        {
         
            FileSystemWatcher watcher = null;

            try
            {
                watcher = new FileSystemWatcher();
                watcher.Path = folder;
                _logger.Debug("{0}: Folder [{1}]", MethodBase.GetCurrentMethod().Name, folder);
                // Watches last-write, file-name and directory-name changes, so edits, creations,
                // deletions and renames raise events.
                watcher.NotifyFilter = NotifyFilters.LastWrite
                    | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                _logger.Debug("{0}: NotifyFilter [{1}]", MethodBase.GetCurrentMethod().Name, watcher.NotifyFilter);

                // An empty or null filter leaves the watcher's default filter in place.
                if (false == String.IsNullOrEmpty(filter))
                {
                    watcher.Filter = filter;
                    _logger.Debug("{0}: File filter [{1}]", MethodBase.GetCurrentMethod().Name, watcher.Filter);
                }
                else
                {
                    _logger.Debug("{0}: File filter [<None requested>]", MethodBase.GetCurrentMethod().Name);
                }
                watcher.IncludeSubdirectories = includeSubdirs;
                _logger.Debug("{0}: Watch subdirectories [{1}]", MethodBase.GetCurrentMethod().Name, watcher.IncludeSubdirectories);

                watcher.Changed += new FileSystemEventHandler(changedHandler);
                watcher.Created += new FileSystemEventHandler(changedHandler);
                watcher.Deleted += new FileSystemEventHandler(changedHandler);
                watcher.Renamed += new RenamedEventHandler(renamedHandler);
                // Returned disabled; the class's watchers are switched on only through
                // _startWatching when userSettingsWatcherEnabled is set.
                watcher.EnableRaisingEvents = false;

                _logger.Debug("{0}: Completed", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }

            return watcher;
        }
    }
}
