namespace Ixdalin.Ddm.Ui.View
{
    using System.Windows.Controls;
    using ViewModel = Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for CancelConfirmation.xaml
    /// </summary>
    public partial class CancelConfirmation : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CancelConfirmation"/> class.
        /// </summary>
        public CancelConfirmation(ViewModel.ConfirmationViewModel confirmationViewModel)
        {
            // Builds the named elements before the view model is bound; this view adds no handlers
            // of its own and never disposes the view model it is given.
            this.InitializeComponent();
            this.DataContext = confirmationViewModel;
        }
    }
}
