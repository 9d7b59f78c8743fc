using Ixdalin.Ddm.Framework;
using System.ServiceProcess;

namespace Ixdalin.Ddm.Service
{
	static class Program
	{
		/// <summary>
		/// Главная точка входа для приложения.
		/// </summary>
		static void Main()
        {
            // Runs DdmService under the Windows service control manager; this returns when the
            // service stops.
            ServiceBase.Run(new ServiceBase[] { new DdmService() });
        }
    }
}
