using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Download;

namespace Ixdalin.Ddm.Interface
{
    /// <summary>
    /// Gives the parts of the DDM program the download manager and the contracts of the application.
    /// </summary>
    public interface IDdmInterface
    {
        DownloadManager GetDownloadManager();

        ContractInfo GetContractInfo();
    }
}
