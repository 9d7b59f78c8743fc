using System;
using System.Collections.Generic;
using Ixdalin.Ddm.Framework.DownloadWrapper;

namespace Ixdalin.Ddm.Dto.BITSWrapper
{
    /// <summary>
    /// A release downloaded through a BITS job; its files lie in
    /// DownloadDestination\ProductName\ReleaseTag.
    /// </summary>
    public class BitsJobWrapper : JobWrapper, ICloneable
    {
        public Guid JobId { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The download folder.
        /// </summary>
        public string DownloadDestination { get; set; }

        /// <summary>
        /// The qualifiers of the downloaded packages.
        /// </summary>
        public string DownloadedPackages { get; set; }

        public List<FileInformationDto> FileInformation { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A file of a release.
    /// </summary>
    public class FileInformationDto
    {
        public string FileName { get; set; }

        public string Checksum { get; set; }

        /// <summary>
        /// Where the file is downloaded from.
        /// </summary>
        public string Url { get; set; }

        public long Size { get; set; }
    }
}
