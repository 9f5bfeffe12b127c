using System;
using System.Xml.Serialization;

namespace GarneBex
{
    [XmlRoot("garneBexInfo")]
    public class UpdaterInfo
    {
        [XmlArray("versionChanges")]
        [XmlArrayItem("item")]
        public VersionChangeInfo[] VersionChangeInfos { get; set; }
    }

    public class VersionChangeInfo
    {
        /// <summary>
        /// Source version
        /// </summary>
        [XmlElement("fromVersion")]
        public String FromVersion { get; set; }

        /// <summary>
        /// Target version
        /// </summary>
        [XmlElement("toVersion")]
        public String ToVersion { get; set; }

        /// <summary>
        /// Url to download this change set
        /// </summary>
        [XmlElement("url")]
        public String Url { get; set; }

        /// <summary>
        /// Signature of the content. Is the XmlSerialized and then signed 
        /// data of the actual content on the server
        /// </summary>
        [XmlElement("signature")]
        public Byte[] Signature { get; set; }

        /// <summary>
        /// Indicates if the change is a difference update or a full version
        /// </summary>
        public bool IsPatch
        {
            // A FromVersion of "*" marks a full package that applies from any version. Any other
            // value, including null, counts as a patch.
            get { return FromVersion != "*"; }
        }
    }
}
