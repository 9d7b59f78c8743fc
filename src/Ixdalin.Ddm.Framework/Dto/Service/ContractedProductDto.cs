using System.Collections.Generic;

namespace Ixdalin.Ddm.Dto.Service
{
    /// <summary>
    /// The product part of a contract, as the DDM server sends it.
    /// </summary>
    public class ContractedProductDto
    {
        public string Name { get; set; }

        /// <summary>
        /// Whether only the full release may be downloaded.
        /// </summary>
        public bool DownloadRestricted { get; set; }

        /// <summary>
        /// The codes of the archives and packages that the contract includes.
        /// </summary>
        public List<string> Qualifiers { get; set; }
    }
}
