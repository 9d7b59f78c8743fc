namespace Ixdalin.Ddm.Ui.View
{
    using System.Windows.Controls;
    using ViewModel = Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for ReInstallConfirmation.xaml
    /// </summary>
    public partial class ReInstallConfirmation : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReInstallConfirmation"/> class.
        /// </summary>
        public ReInstallConfirmation(ViewModel.ConfirmationViewModel confirmationViewModel)
        {
            this.InitializeComponent();
            this.DataContext = confirmationViewModel;
        }
    }
}
