using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixdalin.Ddm.Contracts;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The Login tab: customer number, password and the login test.
    /// </summary>
    public class LoginViewModel : IDisposable
    {
        private static volatile Task loginTask;

        private readonly ContractInfo contracts;
        private readonly Action<bool> showServiceInfoMessage;
        private readonly SynchronizationContext uiContext;

        /// <param name="token">The view's token; unused, since leaving the tab starts a login
        /// that must run to its end</param>
        /// <param name="showServiceInfoMessage">Shows the service information message; true
        /// shows it even when the user chose not to see it again</param>
        public LoginViewModel(MainDto mainModel, ContractInfo contracts, CancellationToken token, Action<bool> showServiceInfoMessage)
        {
            this.MainModel = mainModel;
            this.contracts = contracts;
            this.showServiceInfoMessage = showServiceInfoMessage;
            this.uiContext = SynchronizationContext.Current;
            if (string.IsNullOrEmpty(mainModel.LoginModel.CustomerNumber))
            {
                mainModel.LoginModel.CustomerNumber = CommonMethods.Settings.CustomerNumber;
            }

            this.TestLoginCommand = new DelegateCommand(parameter => this.TestLogin(false));

            // The main window waits for a login task once a connection comes back; until the
            // first login test the state as it stands counts.
            if (loginTask == null)
            {
                loginTask = Task.FromResult(mainModel.IsLoginSuccess);
            }
        }

        /// <summary>
        /// The last login test; set once a Login view model exists.
        /// </summary>
        public static Task LoginTask
        {
            get { return loginTask; }
        }

        public MainDto MainModel { get; private set; }

        public ICommand TestLoginCommand { get; private set; }

        /// <summary>
        /// Logs in with the customer number and password of MainModel.LoginModel. After a
        /// successful login the service information message is shown when the information is new,
        /// and the customer's contracts are fetched.
        /// </summary>
        /// <param name="fromNavigation">true when leaving the tab starts the test: the caller then
        /// navigates; else the navigation is refreshed here and the message is forced</param>
        public Task TestLogin(bool fromNavigation)
        {
            var task = Task.Run(() => this.Login(fromNavigation));
            loginTask = task;
            return task;
        }

        /// <summary>
        /// Holds nothing to release: a login started from the tab runs to its end.
        /// </summary>
        public void Dispose()
        {
        }

        private void Login(bool fromNavigation)
        {
            LogManager.GetInstance().WriteLog(">> Test login", LogLevelStates.Debug);
            var mainModel = this.MainModel;
            if (mainModel.LoginModel.Login())
            {
                if (mainModel.LoginModel.IsServiceInfoUpdated && this.showServiceInfoMessage != null)
                {
                    if (this.uiContext != null)
                    {
                        this.uiContext.Send(state => this.showServiceInfoMessage(!fromNavigation), null);
                    }
                    else
                    {
                        this.showServiceInfoMessage(!fromNavigation);
                    }
                }

                this.contracts.GetContracts();
            }

            // The tabs and Back/Next follow the new login state on the tab shown. (Not the Login
            // tab's name: navigating to it resets the history and the session of a changed customer.)
            if (!fromNavigation)
            {
                mainModel.DelegateUpdateNavigation?.Invoke(null);
            }

            LogManager.GetInstance().WriteLog("<< Test login", LogLevelStates.Debug);
        }
    }
}
