/*
 * Hosts the internet connection settings screen and creates an InternetConnectionViewModel as
 * DataContext. The view model gets a token that is cancelled and disposed when the control
 * unloads. The port box accepts only digits, checked both on typed input and on paste. The
 * password box pushes its value into the view model by hand.
 */
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Logger;
using Ixdalin.Ddm.ViewModel.Ui;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixdalin.Ddm.Ui.View
{
    /// <summary>
    /// Interaction logic for InternetConnection.xaml
    /// </summary>
    public partial class InternetConnection : UserControl
    {
        /// <summary>
        /// Readonly and created once per control instance; the view model receives only its token.
        /// </summary>
        private readonly CancellationTokenSource tokenSource;

        public InternetConnection(MainDto mainModel)
        {
            InitializeComponent();
            tokenSource = new CancellationTokenSource();
            InternetConnectionViewModel viewModel = new InternetConnectionViewModel(mainModel, tokenSource.Token);
            DataContext = viewModel;
            this.Unloaded += InternetConnection_Unloaded;
        }

        /// <summary>
        /// Unloads internet connection User control.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">RoutedEvent arguments.</param>
        private void InternetConnection_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tokenSource != null)
                {
                    // A second Unloaded throws ObjectDisposedException on Cancel and is logged
                    // as a warning.
                    tokenSource.Cancel();
                    tokenSource.Dispose();
                }
            }
            catch (ObjectDisposedException ode)
            {
                LogManager.GetInstance().WriteLog(string.Format("Internet connection unload cancellation token : {0}", ode.Message), LogLevelStates.Warning);
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(string.Format("Internet connection unload cancellation token : {0}", ex.Message), LogLevelStates.Error);
            }

            // Detaches the view model from the bindings after its token has been cancelled.
            DataContext = null;
        }

        private void txtPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops the typed text; e.g. "7" goes through and "a" is discarded.
            e.Handled = !IsNumeric(e.Text);
        }

        private static bool IsNumeric(string text)
        {
            // Matches any run of non-digits, so text counts as numeric only when nothing matches:
            // "8080" passes, while "80a" and "-1" fail.
            Regex regex = new Regex(@"[^0-9]+", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(10));
            return !regex.IsMatch(text);
        }

        private void TextPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only string data can be pasted; any other format is refused.
            if (e.DataObject.GetDataPresent(typeof(System.String)))
            {
                string text = (string)e.DataObject.GetData(typeof(System.String));
                // A paste is all or nothing: "80 80" is refused whole because of the space, not
                // trimmed to digits.
                if (!IsNumeric(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// A password box can't be bound, so its text is handed to the proxy settings here.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((InternetConnectionViewModel)this.DataContext).ProxyPassword = this.txtPassword.Password;
        }
    }
}
