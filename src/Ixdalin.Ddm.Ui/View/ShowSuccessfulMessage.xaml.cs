namespace Ixdalin.Ddm.Ui.View
{
    using System.Windows.Controls;
    using ViewModel = Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for ShowSuccessfulMessage.xaml
    /// </summary>
    public partial class ShowSuccessfulMessage : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShowSuccessfulMessage"/> class.
        /// </summary>
        public ShowSuccessfulMessage(ViewModel.ConfirmationViewModel confirmationViewModel)
        {
            this.InitializeComponent();
            this.DataContext = confirmationViewModel;
        }
    }
}
