using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ixdalin.Ddm.Framework.DownloadWrapper
{
    /// <summary>
    /// A release of a product, as the download history records it.
    /// </summary>
    public class JobWrapper
    {
        public string ProductName { get; set; }

        /// <summary>
        /// The release's version; also the name of its folder under the product's folder.
        /// </summary>
        public string ReleaseTag { get; set; }

        /// <summary>
        /// One of the ReleaseState numbers.
        /// </summary>
        public int ReleaseState { get; set; }

        /// <summary>
        /// An intermediate update, which needs its full release installed first.
        /// </summary>
        public bool IsReleaseTypeIU { get; set; }

        /// <summary>
        /// The release tags of the releases that this one needs.
        /// </summary>
        public List<string> DependsOn { get; set; }

        /// <summary>
        /// The release tag as a version, set where it is compared.
        /// </summary>
        [XmlIgnore]
        public Version Version { get; set; }
    }
}
