using Ixdalin.Ddm.Framework;
using System.ServiceProcess;

namespace Ixdalin.Ddm.Service
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
        {
            // Runs DdmService under the Windows service control manager; this returns when the
            // service stops.
            ServiceBase.Run(new ServiceBase[] { new DdmService() });
        }
    }
}
