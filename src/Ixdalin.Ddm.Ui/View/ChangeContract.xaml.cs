/*
 * Shows a contract selection screen bound to a shared confirmation view model and sets that
 * model's header when constructed. When the screen loads, it replaces the product's archival and
 * language lists with new lists of cloned items. When it unloads, it clears the product and
 * previous contract from the shared model and unbinds itself.
 */
namespace Ixdalin.Ddm.Ui.View
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Ixdalin.Ddm.Framework;
    using Ixdalin.Ddm.Framework.Common;
    using Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for ChangeContract.xaml.
    /// </summary>
    public partial class ChangeContract : UserControl
    {
        /// <summary>
        /// The confirmation view model.
        /// </summary>
        private readonly ConfirmationViewModel confirmationViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeContract"/> class.
        /// </summary>
        public ChangeContract(ConfirmationViewModel confirmationModel)
        {
            this.InitializeComponent();
            this.confirmationViewModel = confirmationModel;
            this.confirmationViewModel.Header = CommonMethods.GetLocalizedText("lblSelectContractTitle", "Contract selection");
            this.DataContext = this.confirmationViewModel;
            this.Loaded += new RoutedEventHandler(this.ChangeContract_Loaded);
            this.Unloaded += new RoutedEventHandler(this.ChangeContract_Unloaded);
        }

        private void ChangeContract_Unloaded(object sender, RoutedEventArgs e)
        {
            // This clears state on the shared view model, so ProductInfo must be assigned again
            // before this view is loaded again.
            this.confirmationViewModel.ProductInfo = null;
            this.confirmationViewModel.PreviousContract = null;
            this.DataContext = null;
        }

        private void ChangeContract_Loaded(object sender, RoutedEventArgs e)
        {
            // ProductInfo and both of its lists must be set before Loaded fires, or this throws.
            // Each item is replaced by the result of its Clone call in a new list, so edits made
            // on this screen act on those copies and not on the objects the lists held before.
            this.confirmationViewModel.ProductInfo.SelectedArchivals = new System.Collections.Generic.List<Dto.ArchivalInfoDto>(this.confirmationViewModel.ProductInfo.SelectedArchivals.Select((archive) => (Dto.ArchivalInfoDto)archive.Clone()));
            this.confirmationViewModel.ProductInfo.LanguageCollection = new System.Collections.ObjectModel.ObservableCollection<Dto.LanguageSpecificInfoDto>(this.confirmationViewModel.ProductInfo.LanguageCollection.Select((language) => (Dto.LanguageSpecificInfoDto)language.Clone()));
        }
    }
}
