using System;
using System.Collections.Generic;
using JalteNix.Facade;

namespace Zenlavo.Facade
{
    /// <summary>
    /// Managed view of one cloud account; PercentUsed is meant to be UsedBytes over MaxBytes as a
    /// percentage, e.g. 250 of 1000 bytes gives 25.
    /// </summary>
    public class CloudData
    {
        public String CloudName;
        public String Username;
        public String Password;
        public UInt64 UsedBytes;
        public UInt64 MaxBytes;
        public float PercentUsed;
        public Dictionary<CloudCredentialType, String> AuthMethods;
    }

    /// <summary>
    /// Counters mirror the native performance record; StartTime and EndTime are raw core values,
    /// and the DateTime copies are filled separately and left out of JSON.
    /// </summary>
    public class CloudPerfStat
    {
        public UInt64 UploadedFilesCountWoConflict;
        public UInt64 UploadedBytesWoConflict;
        public UInt64 EtagConflictCountBeforeUpload;
        public UInt64 EtagConflictCountAfterUpload;
        public UInt64 EtagConflictedBytes;
        public UInt64 DownloadedFilesCount;
        public UInt64 DownloadedBytes;
        public UInt64 CreatedFilesCount;
        public UInt64 CreatedTresorsCount;
        public UInt64 NetworkErrorCount;
        public UInt64 OverloadedErrorCount;
        public Int64 StartTime;
        public Int64 EndTime;
        public UInt64 GetMessagesCount;
        public UInt64 GetChangesCount;
        public UInt64 GoogleAPICallCount;
        [Newtonsoft.Json.JsonIgnore]
        public DateTime StartTimeNet;
        [Newtonsoft.Json.JsonIgnore]
        public DateTime EndTimeNet;
        [Newtonsoft.Json.JsonIgnore]
        public int TotalSec
        {
            get
            {
                // Rounds toward zero and is cast to int; if the DateTime fields are left unset the
                // result is 0.
                return (int)(EndTimeNet - StartTimeNet).TotalSeconds;
            }
        }
    }

}
