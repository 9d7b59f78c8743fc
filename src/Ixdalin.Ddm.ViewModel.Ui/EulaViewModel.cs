using System;
using System.Windows;
using System.Windows.Input;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The EULA dialog: the agreement with its accept choice, its second part ("EulaIt") and the
    /// data privacy page. Shown until the agreement is accepted.
    /// </summary>
    public class EulaViewModel : ModalDialogViewModel
    {
        private Visibility nextButtonVisibility = Visibility.Visible;
        private Visibility okButtonVisibility = Visibility.Hidden;
        private bool isAgreementAccepted;

        public EulaViewModel(MainDto mainModel)
        {
            this.MainModel = mainModel;
            this.EulaData = new EulaData();
            this.Header = CommonMethods.GetLocalizedText("lblLicenseAgreement", "License agreement");
            this.BackButtonContent = CommonMethods.GetLocalizedText("btnCancel", "Cancel");
            this.NextButtonContent = CommonMethods.GetLocalizedText("btnContinue", "Continue");
            this.DataPrivacyCommand = new DelegateCommand(parameter => this.DelegateNextScreenNavigation?.Invoke(false));
        }

        public MainDto MainModel { get; private set; }

        public EulaData EulaData { get; private set; }

        /// <summary>
        /// Opened from the main window's privacy link: OK only closes the dialog.
        /// </summary>
        public bool FromHyperLink { get; set; }

        /// <summary>
        /// Opens the second screen: true the EULA's second part, false the data privacy page.
        /// </summary>
        public Action<bool> DelegateNextScreenNavigation { get; set; }

        /// <summary>
        /// The OK button of the data privacy page.
        /// </summary>
        public Action DelegateOkNavigation { get; set; }

        /// <summary>
        /// The accept choice (rbAcceptAgreement); Next goes on only when it is set.
        /// </summary>
        public bool IsAgreementAccepted
        {
            get { return this.isAgreementAccepted; }
            set { this.SetProperty(ref this.isAgreementAccepted, value); }
        }

        public ICommand DataPrivacyCommand { get; private set; }

        public Visibility NextButtonVisibility
        {
            get { return this.nextButtonVisibility; }
            set { this.SetProperty(ref this.nextButtonVisibility, value); }
        }

        public Visibility OkButtonVisibility
        {
            get { return this.okButtonVisibility; }
            set { this.SetProperty(ref this.okButtonVisibility, value); }
        }

        /// <summary>
        /// Declining (Cancel) leaves the agreement unaccepted and the dialog open; on the second
        /// part it returns to the agreement.
        /// </summary>
        protected override void Back()
        {
            LogManager.GetInstance().WriteLog("EULA not accepted", LogLevelStates.Information);
            this.IsAgreementAccepted = false;
            if ("EulaIt".Equals(this.CommandParameter))
            {
                this.DelegateOkNavigation?.Invoke();
            }
        }

        /// <summary>
        /// On the agreement, with the agreement accepted, opens its second part; there ("EulaIt")
        /// completes the acceptance.
        /// </summary>
        protected override void Next(object parameter)
        {
            if ("EulaIt".Equals(parameter))
            {
                this.AcceptEula();
            }
            else if (this.IsAgreementAccepted)
            {
                this.DelegateNextScreenNavigation?.Invoke(true);
            }
        }

        protected override void Ok()
        {
            this.DelegateOkNavigation?.Invoke();
        }

        /// <summary>
        /// Stores the checksum of the accepted EULA, closes the dialog and starts the navigation,
        /// whose first run after the EULA marks it accepted and navigates automatically.
        /// </summary>
        private void AcceptEula()
        {
            LogManager.GetInstance().WriteLog("EULA accepted", LogLevelStates.Information);
            CommonMethods.Settings.EulaChecksum = CommonMethods.Settings.CurrentEulaChecksum;
            CommonMethods.Settings.WriteSettings();
            this.Close();
            this.MainModel.DelegateUpdateNavigation?.Invoke("WelcomeViewModel");
        }
    }
}
