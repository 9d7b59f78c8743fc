using Ixdalin.Ddm.Framework.Common;
using System.Diagnostics;
using System.ServiceProcess;

namespace Ixdalin.Ddm.Service
{
    partial class DdmService
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.DdmEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.DdmEventLog)).BeginInit();
            // 
            // DdmService
            // 
            this.CanPauseAndContinue = true;
            this.ServiceName = "Ixdalin DDM Service";
            ((System.ComponentModel.ISupportInitialize)(this.DdmEventLog)).EndInit();

        }

        public EventLog DdmEventLog;

        #endregion Component Designer generated code
    }
}
