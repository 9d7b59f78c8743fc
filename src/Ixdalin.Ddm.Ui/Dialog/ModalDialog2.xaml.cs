/*
 * Shows a modal notice owned by the main window, blurring that window while the notice is open.
 * The message's "<download path>" placeholder is filled with the download folder's Service-Info
 * subfolder. Closing through either button saves the "don't show" choice to user settings, closes
 * the notice and clears the blur.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Ui.Properties;

namespace Ixdalin.Ddm.Ui.Dialog
{
    /// <summary>
    /// Interaction logic for ModalDialog2.xaml
    /// </summary>
    public partial class ModalDialog2
    {
        public ModalDialog2()
        {
            this.InitializeComponent();

            // If the main window isn't active it is shown and activated first, so the dialog it is
            // about to own appears over it.
            if (!Application.Current.MainWindow.IsActive)
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Activate();
            }

            this.Owner = Application.Current.MainWindow;

            // If the text has no placeholder it is left unchanged.
            this.txtMessage.Text = this.txtMessage.Text.Replace("<download path>", CommonMethods.Settings.DownloadFolderPath + "\\Service-Info");
            // The blur stays on the main window until CloseWindow sets Effect back to null.
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            this.DataContext = this;
        }

        private void CloseWindow()
        {
            // The notice stays enabled unless the box is explicitly checked: unchecked (false) or
            // indeterminate (null) gives true, and only checked (true) gives false.
            Settings.Default.ShowServiceInfoUpdate = !this.chkDontShow.IsChecked.HasValue || !this.chkDontShow.IsChecked.Value;
            Settings.Default.Save();
            this.btnClose.Click -= this.OnCloseClick;
            this.btnOK.Click -= this.OnCloseClick;
            this.Close();
            Application.Current.MainWindow.Effect = null;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.CloseWindow();
        }
    }
}
