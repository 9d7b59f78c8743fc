namespace Ixdalin.Ddm.Ui.View
{
    using System.Windows.Controls;
    using Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for InstallableUpdates.xaml
    /// </summary>
    public partial class InstallableUpdates : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstallableUpdates"/> class.
        /// </summary>
        public InstallableUpdates(InstallableUpdatesViewModel installableUpdatesViewModel)
        {
            this.InitializeComponent();
            this.DataContext = installableUpdatesViewModel;
        }
    }
}
