namespace Ixdalin.Ddm.Ui.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Ixdalin.Ddm.Dto;
    using Ixdalin.Ddm.Logger;
    using Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for DeleteRelease.xaml.
    /// </summary>
    public partial class DeleteRelease : UserControl
    {
        private DeleteReleaseViewModel deleteReleaseViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteRelease" /> class.
        /// </summary>
        /// <param name="mainModel">Reference to mainmodel, that has data about release list.</param>
        public DeleteRelease(MainDto mainModel)
        {
            // The view model is built from the main model that holds the release list, and it is
            // the binding source for the grid.
            this.InitializeComponent();
            this.deleteReleaseViewModel = new DeleteReleaseViewModel(mainModel);
            this.DataContext = this.deleteReleaseViewModel;

            // To delete global product instance when user clicks on back icon or from another product.
            this.Unloaded += new RoutedEventHandler(this.DeleteRelease_Unloaded);
        }

        /// <summary>
        /// Disposes the view model when the view is unloaded.
        /// </summary>
        private void DeleteRelease_Unloaded(object sender, RoutedEventArgs e)
        {
            // Disposal errors are logged rather than rethrown, and the field is nulled in every
            // case so later selection events are ignored.
            try
            {
                this.deleteReleaseViewModel.Dispose();
            }
            catch (Exception exception)
            {
                LogManager.GetInstance().WriteLog(string.Format("Delete releases unload : {0}", exception.Message), LogLevelStates.Error);
            }
            finally
            {
                this.deleteReleaseViewModel = null;
            }
        }

        /// <summary>
        /// Passes the grid's current selected value to the view model, which updates its checked
        /// state.
        /// </summary>
        private void Dg_PackageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.deleteReleaseViewModel != null)
            {
                this.deleteReleaseViewModel.ModifyIsCheckedData(((DataGrid)sender).SelectedValue, "SelectionChanged");
            }
        }
    }
}
