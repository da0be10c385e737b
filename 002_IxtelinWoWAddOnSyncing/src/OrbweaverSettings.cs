/*
 * Keeps a dictionary of WoWSyncFileStorage entries keyed by string and persists it through
 * IxtelinStorable under one shared storage specification. Writes through the indexer add, replace
 * or remove an entry and save right away to the default setting name. LoadLatest reads a stored
 * copy by name and returns a new empty instance when nothing usable comes back.
 */
namespace Ixtelin.WoWAddOnSyncing {
    using Ixtelin.Storage;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Ixtelin.Emily.Common;

    [DataContract(Name = "OrbweaverSettings", Namespace = "")]
    public class OrbweaverSettings : IxtelinStorable
    {
        private static string defaultSettingName = "OrbweaverSettings.xml";
        /// <summary>
        /// Every save and load here uses this one specification, so every instance shares the same
        /// project folder and load and save preferences.
        /// </summary>
        private static StorageSpecification spec001 = new StorageSpecification()
        {
         UserPreference = Storage_UserPreference.UserShared,
         Project = Storage_Project.Synapse10,
         ProjectFolder = "WoWSync",
         LoadPreference = Storage_LoadPreference.MachineSharedUser,
         SavePreference = Storage_SavePreference.MachineSharedUser,
        };

        [DataMember(Name="SettingData")]
        public Dictionary<string, WoWSyncFileStorage> SettingData { get; set; }

        public OrbweaverSettings()
        {
            this.SettingData = new Dictionary<string, WoWSyncFileStorage>();
        }

        public WoWSyncFileStorage this[string keyValue]
        {
            get
            {
                // A missing key gives null rather than an exception, while a null key makes
                // Dictionary.ContainsKey throw.
                if (this.SettingData.ContainsKey(keyValue))
                {
                    return this.SettingData[keyValue];
                }
                return null;
            }
            set
            {
                if (string.IsNullOrEmpty(keyValue))
                {
                    throw new System.InvalidOperationException("Hash key cannot be empty");
                }
                else if (value == null)
                {
                    // Assigning null removes the entry, and a save happens only when an entry was
                    // actually removed, so clearing an absent key writes nothing.
                    if (this.SettingData.ContainsKey(keyValue) && this.SettingData[keyValue] != null)
                    {
                        this.SettingData.Remove(keyValue);
                        this.Save();
                    }
                }
                else
                {
                    // This saves under the default name even when the instance was loaded or saved
                    // through SaveAs under another name.
                    this.SettingData[keyValue] = value;
                    this.Save();
                }
            }
        }

        public void Save()
        {
            SaveStorage(spec001, defaultSettingName);
        }

        public void SaveAs(string settingName)
        {
            SaveStorage(spec001, settingName);
        }

        public static OrbweaverSettings LoadLatest(string settingName)
        {
            OrbweaverSettings orbSettings = IxtelinStorable.LoadObject(typeof(OrbweaverSettings), spec001, settingName) as OrbweaverSettings;
            // LoadObject may return null, or the `as` cast may fail, and either way the caller
            // gets an empty settings object instead of null.
            if (orbSettings == null)
            {
                orbSettings = new OrbweaverSettings();
            }
            return orbSettings;
        }

        public static OrbweaverSettings LoadLatest()
        {
            return LoadLatest(defaultSettingName);
        }

        public void Dump(ILogger _logger)
        {
            _logger.Debug("Dumping Settings");
            foreach (KeyValuePair<string, WoWSyncFileStorage> kv in SettingData)
            {
                _logger.Debug("{0} => {1}", kv.Key, kv.Value.relativePath);
            }
        }

    }
}
