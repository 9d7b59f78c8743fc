namespace Ixdalin.Ddm.Ui
{
    using System;
    using Logger;
    using Microsoft.VisualBasic.ApplicationServices;

    /// <summary>
    /// Single instance wrapper for the application
    /// </summary>
    public class SingleInstanceApplicationWrapper : WindowsFormsApplicationBase, IDisposable
    {
        /// <summary>
        /// Instance of application class
        /// </summary>
        private App app;

        /// <summary>
        /// Initializes a new instance of the SingleInstanceApplicationWrapper class.
        /// </summary>
        public SingleInstanceApplicationWrapper()
            : base()
        {
            // With this set, a second launch does not start a new application; the running one
            // gets OnStartupNextInstance with the new command line instead.
            this.IsSingleInstance = true;
        }

        /// <summary>
        /// Override OnStartup method
        /// </summary>
        /// <param name="eventArgs">Startup event arguments</param>
        /// <returns>Indicating startup success</returns>
        protected override bool OnStartup(StartupEventArgs eventArgs)
        {
            this.app = new App();
            this.app.InitializeComponent();
            this.app.Run();
            // App.Run blocks until the WPF application exits, and returning false then stops the
            // base class from running its own message loop or main form.
            return false;
        }

        /// <summary>
        /// Inhibit multiple instances of the application
        /// </summary>
        /// <param name="eventArgs">Startup event arguments</param>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);
            // Activate runs on the first instance, which must already be running through
            // OnStartup, so app is assigned by the time a later launch arrives.
            this.app.Activate(eventArgs.CommandLine);
        }

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Startup class for appliation
    /// </summary>
    public static class Startup
    {
        /// <summary>
        /// Pre-warm the tooltip to make sure the application opens quickly
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Opening and closing a tooltip once before the application starts loads the WPF
            // tooltip machinery up front, so the first real tooltip does not stall.
            var tooltip = new System.Windows.Controls.ToolTip();
            tooltip.IsOpen = true;
            tooltip.IsOpen = false;
            var wrapper = new SingleInstanceApplicationWrapper();
            wrapper.Run(args);
        }
    }
}
