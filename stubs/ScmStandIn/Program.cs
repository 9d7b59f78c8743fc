// Stand-in for the Windows service control manager (SCM), which Mono does not have. It creates the
// real DdmService, as the service's Program.Main does, delivers each custom command number given
// on the command line the way the SCM does (through ServiceBase's protected OnCustomCommand), and
// then stops the service by disposing it.
using System;
using System.Reflection;
using System.ServiceProcess;
using Ixdalin.Ddm.Service;

namespace ScmStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ScmStandIn.exe <command number> [<command number> ...]   (128 = Install ... 137 = LaunchTruck)");
                return 1;
            }

            MethodInfo onCustomCommand = typeof(ServiceBase).GetMethod("OnCustomCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            using (var service = new DdmService())
            {
                foreach (string arg in args)
                {
                    Console.WriteLine("Delivering custom command " + arg);
                    onCustomCommand.Invoke(service, new object[] { int.Parse(arg) });
                }
            }

            Console.WriteLine("Service stopped");
            return 0;
        }
    }
}
