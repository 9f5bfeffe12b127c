/*
 * Keeps the GUI's per-profile settings and moves them to and from the core's local profile. Load
 * reads the XML stored under one additional-data name, and Save writes it back and saves the
 * profile. Save does nothing until Load has attached a facade, so a default-constructed instance
 * stays in memory only. LastSyncTime gives indexed access to LastSyncTimes by tresor URI.
 */
using System;
using System.Xml.Serialization;
using JalteNix.Facade;
using MiraVo.Synchronization;

namespace JalteNix
{
    /// <summary>
    /// Settings of the local profile, kept as XML in its additional data.
    /// </summary>
    public class LocalProfileData
    {
        public const string AdditionalDataName = "LocalProfileData";

        public string LastTresorBasePath { get; set; }
        public bool MinimizeOnExit { get; set; }
        public bool ShowNotifications { get; set; }
        public bool ShowFileSizeWarning { get; set; }
        /// <summary>tresorUri → local path, mounted once the tresor shows up.</summary>
        public MySerializableDictionary<string, string> TresorsToMount { get; set; }
        public MySerializableDictionary<string, DateTime?> LastSyncTimes { get; set; }
        public bool UseProxy { get; set; }
        public ProxyType ProxyType { get; set; }
        public bool ProxyRequiresAuth { get; set; }
        public string ProxyUser { get; set; }
        /// <summary>The proxy password (UTF-16), protected for this Windows user as the stored login is.</summary>
        public byte[] ProxyPassword { get; set; }

        /// <summary>
        /// XmlIgnore keeps the indexer and the facade out of the XML; the sync times are stored
        /// only through LastSyncTimes, which the indexer reads and writes.
        /// </summary>
        [XmlIgnore]
        public AutoIndexer<DateTime?, string> LastSyncTime { get; protected set; }

        [XmlIgnore]
        public ILpFacade Facade { get; set; }

        public LocalProfileData()
        {
            // Defaults for a new profile; XmlSerializer runs this constructor before filling in
            // stored values, so a value missing from the XML keeps its default.
            LastTresorBasePath = FolderBrowserUtil.GetMyTresorsPath();
            MinimizeOnExit = true;
            ShowNotifications = true;
            ShowFileSizeWarning = true;
            TresorsToMount = new MySerializableDictionary<string, string>();
            LastSyncTimes = new MySerializableDictionary<string, DateTime?>();
            LastSyncTime = new AutoIndexer<DateTime?, string>(uri => LastSyncTimes[uri], (uri, time) => LastSyncTimes[uri] = time);
        }

        public static LocalProfileData Load(ILpFacade facade)
        {
            var data = facade.LpGetAdditionalData(AdditionalDataName);
            // Missing or empty data yields the defaults, and both branches get the facade
            // attached.
            var result = data == null || data.Length == 0 ? new LocalProfileData() : Zenlavo.Utils.Deserialize<LocalProfileData>(data);
            result.Facade = facade;
            return result;
        }

        public void Save()
        {
            if (Facade == null) return;
            Facade.LpSetAdditionalData(AdditionalDataName, Zenlavo.Utils.Serialize(this));
            Facade.LpSave();
        }
    }
}
