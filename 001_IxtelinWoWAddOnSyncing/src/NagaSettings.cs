using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing.Properties;
using Ionic.Zip;
using Ixtelin.Emily.Common;

namespace Ixtelin.WoWAddOnSyncing
{
    // Reference: http://www.codeproject.com/Articles/14336/A-Simple-Generic-Hashtable/
    [DataContract(Name = "NagaSettings", Namespace = "")]
    public class NagaSettings : IxtelinStorable
    {
        /// <summary>
        /// The contract names here and on the class form the stored XML, so renaming them stops
        /// existing settings files from loading.
        /// </summary>
        [DataMember(Name = "SettingData")]
        public Dictionary<string, WoWSyncFileStorage> SettingData { get; set; }

        static string defaultSettingName = "NagaSettings.xml";
 		/// <summary>
 		/// Loading may fall back to the default backup, so a damaged settings file can still yield
 		/// data.
 		/// </summary>
 		static StorageSpecification nagaSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.UserWide,
            Project = Storage_Project.IxtelinWoWSync,
            ProjectFolder = @"WoWSync\Naga",
            LoadPreference = Storage_LoadPreference.AllowFromDefaultBackup,
            SavePreference = Storage_SavePreference.AllowBackup
        };

        public NagaSettings()
        {
            this.SettingData = new Dictionary<string, WoWSyncFileStorage>();
        }

        /// <summary>
        /// Gets info from hash table
        /// </summary>
        /// <param name="keyValue">hash table key</param>
        /// <returns>Return data stored under the key</returns>
        public WoWSyncFileStorage this[string keyValue]
        {
            get
            {
                // Throws KeyNotFoundException for an absent key, so check SettingData.ContainsKey
                // first when the key may be missing.
                return this.SettingData[keyValue];
            }
            // Every non-null assignment persists the whole dictionary through Save, so each write
            // costs a file save. Assigning null removes the entry and saves only when a non-null
            // entry exists. Null on an absent key changes nothing and saves nothing.
            set
            {
                // If the key is null or empty, throw error
                if (string.IsNullOrEmpty(keyValue)) throw new InvalidOperationException("Hash key cannot be empty");

                // If value is null, and data exists in hash, then remove the hash
                // Else if value is not null, then assume save data see. 
                if (value == null)
                {
                    if (this.SettingData.ContainsKey(keyValue) && this.SettingData[keyValue]!=null)
                    {
                        this.SettingData.Remove(keyValue);

                        // Save using the default name. If the file doesn't exists, then
                        // the new file will be automatically created
                        this.Save();
                    }
                }
                else
                {
                    this.SettingData[keyValue] = value;

                    // Save using the default name. If the file doesn't exists, then
                    // the new file will be automatically created
                    this.Save();
                }
            }
        }

        // Save to constructed name
        // Save using the default name. If the file doesn't exists, then
        // the new file will be automatically created
        public void Save ()
        {
			base.SaveStorage(nagaSpec, defaultSettingName); 
        }

        // Save to a different name
        public void SaveAs (string settingName)
        {
            base.SaveStorage(nagaSpec, settingName);
        }

        // Load the named settings file if it exists, otherwise,
        // create a new Setting object. 
        public static NagaSettings LoadLatest (string settingName)
        {
			// The as-cast also turns a stored object of another type into null. Callers therefore
			// always get an instance, empty when nothing could be loaded.
			NagaSettings settings = LoadObject(typeof(NagaSettings), nagaSpec, settingName) as NagaSettings;
            if (settings == null)
            {
                settings = new NagaSettings();
            }
            return settings;
        }

        public static NagaSettings LoadLatest()
        {
            return NagaSettings.LoadLatest(defaultSettingName);
        }
    }
}
