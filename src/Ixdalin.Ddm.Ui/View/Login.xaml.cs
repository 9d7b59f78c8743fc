/*
 * Hosts the login view and owns the lifetime of its view model. The view model gets the main DTO,
 * the app's contracts, a cancellation token and a callback that shows the service-info notice. On
 * unload the token is cancelled and disposed, and the view model is disposed and detached. The
 * password box's text is copied into the login model by hand on every change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Ixdalin.Ddm.Ui.Dialog;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;
using Ixdalin.Ddm.Ui.Properties;
using Ixdalin.Ddm.ViewModel.Ui;

namespace Ixdalin.Ddm.Ui.View
{
    public partial class Login
    {
        /// <summary>
        /// Created here and owned by this view; its token goes to the view model and is cancelled
        /// on unload.
        /// </summary>
        private readonly CancellationTokenSource tokenSource;
        private LoginViewModel loginViewModel; 
        public Login(MainDto mainModel)
        {
            this.InitializeComponent();
            this.tokenSource = new CancellationTokenSource();
            // ShowFieldInfoDownloadMessage is handed over as a callback, so the view model can ask
            // for the notice without knowing about the dialog.
            this.loginViewModel = new LoginViewModel(mainModel, ((App)Application.Current).Contracts, this.tokenSource.Token, this.ShowFieldInfoDownloadMessage);
            this.DataContext = this.loginViewModel;

            // Cleanup is tied to Unloaded rather than to closing a window, because this view is
            // hosted inside another one.
            this.Unloaded += this.Login_Unloaded;
        }

        private void Login_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.tokenSource != null)
                {
                    // Cancel throws ObjectDisposedException if the source was already
                    // disposed, which the first catch logs at trace level only.
                    this.tokenSource.Cancel();
                    this.tokenSource.Dispose();
                }
            }
            catch (ObjectDisposedException ex)
            {
                LogManager.GetInstance().WriteLog($"Login unload cancellation token : {ex.Message}", LogLevelStates.Trace);
            }
            catch (Exception exc)
            {
                LogManager.GetInstance().WriteLog($"Login unload cancellation token : {exc.Message}", LogLevelStates.Error);
            }

            // The field is cleared after disposal, so the null check makes a repeated Unloaded a
            // no-op here.
            this.loginViewModel?.Dispose();
            this.loginViewModel = null;
            // Clearing DataContext releases the bindings to the disposed view model.
            this.DataContext = null;
        }

        private void ShowFieldInfoDownloadMessage(bool forced)
        {
            // A forced call resets the saved opt-out, so the notice appears even after "don't
            // show" was checked. Unforced, a user who opted out (setting false) sees nothing.
            if (forced)
            {
                Settings.Default.ShowServiceInfoUpdate = true;
                Settings.Default.Save();
            }

            if (Settings.Default.ShowServiceInfoUpdate)
            {
                var infoMessage = new ModalDialog2();
                // ShowDialog blocks until the notice closes, and the notice saves the updated
                // preference as it closes.
                infoMessage.ShowDialog();
            }
        }

        /// <summary>
        /// A password box can't be bound, so its text is handed to the login model here.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.loginViewModel.MainModel.LoginModel.Password = this.txtPassword.Password;
        }
    }
}
