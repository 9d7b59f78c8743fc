using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The InternetConnection tab: the proxy settings and the connection test.
    /// </summary>
    public class InternetConnectionViewModel : INotifyPropertyChanged
    {
        private readonly MainDto mainModel;
        private readonly CancellationToken token;

        /// <param name="token">Cancelled when the view unloads; a test not yet started is dropped</param>
        public InternetConnectionViewModel(MainDto mainModel, CancellationToken token)
        {
            this.mainModel = mainModel;
            this.token = token;
            this.TestConnectionCommand = new DelegateCommand(parameter => this.TestConnection());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The proxy choice (rbProxy); NoProxy is its other side (rbNoProxy).
        /// </summary>
        public bool UseProxy
        {
            get
            {
                return CommonMethods.Settings.UseProxy;
            }

            set
            {
                CommonMethods.Settings.UseProxy = value;
                this.OnPropertyChanged("UseProxy");
                this.OnPropertyChanged("NoProxy");
            }
        }

        public bool NoProxy
        {
            get { return !this.UseProxy; }
            set { this.UseProxy = !value; }
        }

        public string ProxyHost
        {
            get { return CommonMethods.Settings.ProxyHost; }
            set { CommonMethods.Settings.ProxyHost = value; }
        }

        public int ProxyPort
        {
            get { return CommonMethods.Settings.ProxyPort; }
            set { CommonMethods.Settings.ProxyPort = value; }
        }

        public string ProxyUserName
        {
            get { return CommonMethods.Settings.ProxyUserName; }
            set { CommonMethods.Settings.ProxyUserName = value; }
        }

        /// <summary>
        /// Written by the view's password box.
        /// </summary>
        public string ProxyPassword
        {
            get { return CommonMethods.Settings.ProxyPassword; }
            set { CommonMethods.Settings.ProxyPassword = value; }
        }

        public ICommand TestConnectionCommand { get; private set; }

        /// <summary>
        /// Saves the settings, checks the connection through them, shows the result and refreshes
        /// the navigation (the tabs that the connection allows).
        /// </summary>
        private void TestConnection()
        {
            CommonMethods.Settings.WriteSettings();
            Task.Run(
                () =>
                {
                    LogManager.GetInstance().WriteLog(">> Test internet connection", LogLevelStates.Debug);
                    this.mainModel.InternetConnectionModel.CheckInternetConnection();
                    this.mainModel.InternetConnectionModel.SetInformation();
                    this.mainModel.DelegateUpdateNavigation?.Invoke("InternetConnectionViewModel");
                    LogManager.GetInstance().WriteLog("<< Test internet connection", LogLevelStates.Debug);
                },
                this.token);
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
