/*
 * Shows the first EULA page from a shared EulaViewModel and, when the view model asks to go on,
 * opens Eula2 with that same view model in the modal dialog.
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
    /// Interaction logic for Eula.xaml
    /// </summary>
    public partial class Eula : UserControl
    {
        private readonly EulaViewModel eulaModel;
        public Eula(EulaViewModel eulaViewModel)
        {
            InitializeComponent();
            eulaModel = eulaViewModel;
            this.DataContext = eulaModel;
            // The view model calls this to move on; its flag picks which of Eula2's two modes
            // opens.
            eulaModel.DelegateNextScreenNavigation = NextScreen;
            Loaded += Eula_Loaded;
        }

        private void Eula_Loaded(object sender, RoutedEventArgs e)
        {
            // A fresh document on every load keeps text from being appended to an earlier one;
            // with no file path the page shows an empty document.
            eulaModel.EulaData.EulaDocument = new FlowDocument();
            if (!string.IsNullOrEmpty(eulaModel.EulaData.EulaFilePath))
            {
                eulaModel.EulaData.ReadDocument(eulaModel.EulaData.EulaFilePath, eulaModel.EulaData.EulaDocument);
            }

            eulaText.Document = eulaModel.EulaData.EulaDocument;
        }

        private void NextScreen(bool isEulaIt)
        {
            Eula2 eula2 = new Eula2(eulaModel, isEulaIt);
            ModalDialog.GetInstance().ShowHandlerDialog(eula2, true);
        }
    }
}
