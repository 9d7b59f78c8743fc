using System.Collections.Generic;
using Ixdalin.Ddm.Framework.Common;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The tabs of the main window's menu, in their order.
    /// </summary>
    public class MenuNavigator
    {
        public MenuNavigator()
        {
            this.MenuItems = new List<Dto.MenuItem>
            {
                NewItem("Welcome", "WelcomeViewModel", "lblWelcome", "Welcome"),
                NewItem("InternetConnection", "InternetConnectionViewModel", "lblInternetConnection", "Internet connection"),
                NewItem("Login", "LoginViewModel", "lblLogin", "Login"),
                NewItem("DownloadContent", "DownloadContentViewModel", "lblDownloadContent", "Download content"),
                NewItem("Downloads", "DownloadsViewModel", "lblDownloads", "Downloads"),
                NewItem("DownloadFolder", "DownloadFolderViewModel", "lblDownloadFolder", "Download folder"),
            };
        }

        /// <summary>
        /// The tabs; Tag is the view class, ViewModel the name by which navigation finds a tab.
        /// </summary>
        public List<Dto.MenuItem> MenuItems { get; private set; }

        private static Dto.MenuItem NewItem(string tag, string viewModel, string labelKey, string label)
        {
            return new Dto.MenuItem { Tag = tag, ViewModel = viewModel, Header = CommonMethods.GetLocalizedText(labelKey, label) };
        }
    }
}
