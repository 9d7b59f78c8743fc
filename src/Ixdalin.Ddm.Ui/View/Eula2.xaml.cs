/*
 * Second EULA page that works on the same EulaViewModel as Eula and shows one of two modes. In one
 * mode it shows a fixed supplementary EULA with a Continue button, and in the other the
 * data-privacy text with an OK button. It rewrites the view model's documents and button state to
 * suit the mode. Navigation then either cancels the dialog or restores Eula's button state and
 * reopens Eula.
 */
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.ViewModel.Ui;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Ixdalin.Ddm.Ui.View
{
    /// <summary>
    /// Interaction logic for Eula2.xaml
    /// </summary>
    public partial class Eula2 : UserControl
    {
        private readonly EulaViewModel eulaModel;
        public Eula2(EulaViewModel eulaViewModel, bool isEulaIt)
        {
            this.InitializeComponent();
            eulaModel = eulaViewModel;
            // New documents on each construction stop repeated visits from adding text to the old
            // ones.
            eulaModel.EulaData.EulaItDocument = new FlowDocument();
            eulaModel.EulaData.DataPrivacyDocument = new FlowDocument();
            eulaModel.BackButtonContent = null;
            if (isEulaIt)
            {
                eulaModel.EulaData.ReadDocument(Constants.EulaIt2FilePath, eulaModel.EulaData.EulaItDocument);
                rtbEulaIt.Document = eulaModel.EulaData.EulaItDocument;
                rtbEulaIt.Visibility = Visibility.Visible;
                rtbDataPrivacyText.Visibility = Visibility.Hidden;
                // Tags the command as coming from this mode; the privacy branch and Navigation
                // both clear it again.
                eulaModel.CommandParameter = "EulaIt";
                eulaModel.NextButtonContent = CommonMethods.GetLocalizedText("btnContinue", "Continue");
            }
            else
            {
                eulaModel.CommandParameter = null;
                // Privacy mode swaps Next for OK; Navigation reverses the swap before returning to
                // Eula.
                eulaModel.NextButtonVisibility = Visibility.Hidden;
                eulaModel.OkButtonVisibility = Visibility.Visible;
                eulaModel.NextButtonContent = CommonMethods.GetLocalizedText("btnOK", "Ok");
                if (!string.IsNullOrEmpty(eulaModel.EulaData.DataPrivacyFilePath))
                {
                    eulaModel.EulaData.ReadDocument(eulaModel.EulaData.DataPrivacyFilePath, eulaModel.EulaData.DataPrivacyDocument);
                }
                rtbDataPrivacyText.Document = eulaModel.EulaData.DataPrivacyDocument;
            }

            DataContext = eulaModel;
            eulaModel.DelegateOkNavigation = Navigation;
        }

        private void Navigation()
        {
            // When FromHyperLink is set the whole dialog is cancelled instead of returning to
            // Eula.
            if (eulaModel.FromHyperLink)
            {
                eulaModel.DelegateCancel();
            }
            else
            {
                eulaModel.CommandParameter = null;
                eulaModel.NextButtonVisibility = Visibility.Visible;
                eulaModel.OkButtonVisibility = Visibility.Hidden;
                eulaModel.BackButtonContent = CommonMethods.GetLocalizedText("btnCancel", "Cancel");                
                // The same view model goes back to Eula, whose constructor registers NextScreen on
                // it again.
                Eula eula = new Eula(eulaModel);
                ModalDialog.GetInstance().ShowHandlerDialog(eula, true);
            }
        }
    }
}
