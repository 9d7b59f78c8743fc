namespace Ixdalin.Ddm.Ui.View
{
    using System.Windows.Controls;
    using Ixdalin.Ddm.Dto;

    /// <summary>
    /// Interaction logic for Welcome.xaml, the first tab
    /// </summary>
    public partial class Welcome : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Welcome"/> class.
        /// </summary>
        /// <param name="mainModel">Data transfer object from main window</param>
        public Welcome(MainDto mainModel)
        {
            this.InitializeComponent();
            this.DataContext = mainModel;
        }
    }
}
