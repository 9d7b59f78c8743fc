namespace Ixdalin.Ddm.Ui
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using Ixdalin.Ddm.Logger;
    using Ixdalin.Ddm.ViewModel.Ui;

    /// <summary>
    /// Interaction logic for ModalDialog.xaml
    /// </summary>
    public partial class ModalDialog : UserControl
    {
        #region Private members

        /// <summary>
        /// One shared dialog per process; GetInstance creates it lazily on first use and returns
        /// the same object afterwards.
        /// </summary>
        private static ModalDialog instance;

        #endregion

        #region Public Properties

        public ModalDialogViewModel BindingViewModel { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ModalDialog"/> class.
        /// </summary>
        public ModalDialog()
        {
            this.InitializeComponent();
            this.BindingViewModel = new ModalDialogViewModel();
            // The dialog starts hidden and only becomes visible through ShowHandlerDialog.
            this.Visibility = Visibility.Hidden;
            this.Unloaded += new RoutedEventHandler(this.ModalDialog_Unloaded);
        }

        #endregion

        #region Public method
        /// <summary>
        /// Display an instance of modal dialog dynamically in the application
        /// </summary>
        /// <returns>Returns an instance of modaldialog class</returns>
        public static ModalDialog GetInstance()
        {
            // Not locked, so this assumes every caller runs on the UI thread.
            return instance ?? (instance = new ModalDialog());
        }

        #endregion

        #region Methods
        #region Private methods
        /// <summary>
        /// Enable/Disable insde grid controls
        /// </summary>
        /// <param name="isEnable">True -Enable,False -Disable</param>
        private void EnableControlsInsideAGrid(bool isEnable)
        {
            // Only a parent Grid is handled; with any other parent nothing is enabled or disabled,
            // so the overlay does not block the window.
            if (this.Parent is Grid)
            {
                foreach (UIElement ele in (this.Parent as Grid).Children)
                {
                    if (ele is ModalDialog)
                    {
                        // The dialog is itself a child of the same Grid and must stay enabled, or
                        // its own buttons would be disabled along with the window.
                        ele.IsEnabled = true;
                        continue;
                    }
                    else
                    {
                        if (ele is Grid)
                        {
                            // Nested grids also get their login and connection models told that
                            // the window is inactive, since disabling the element alone does not
                            // reach those bindings.
                            this.EnableDisableControlsInContentPane(ele, isEnable);
                        }

                        ele.IsEnabled = isEnable;
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Call back method after the control is unloaded
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Events args</param>
        private void ModalDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A forced full collection runs each time the dialog or a hosted control unloads;
                // any failure is logged and not rethrown.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch (Exception exception)
            {
                LogManager.GetInstance().WriteLog(String.Format("Modal dialog unload : {0}", exception.Message), LogLevelStates.Error);
            }
        }

        /// <summary>
        /// Enable disable controls in ContentPane
        /// </summary>
        /// <param name="ele">UIElement</param>
        /// <param name="isEnable">Is Enable/Disable</param>
        private void EnableDisableControlsInContentPane(UIElement ele, bool isEnable)
        {
            try
            {
                // Only grids holding an element named contentPane are affected; the call is
                // skipped quietly when no such name is found.
                object objContentPane = (ele as Grid).FindName("contentPane");

                if (objContentPane != null)
                {
                    object objContentPanedataContext = (objContentPane as ContentControl).DataContext;
                    if (objContentPanedataContext != null)
                    {
                        // Assumes the DataContext is a MainWindowViewModel; any other type gives
                        // null here, and the resulting exception is caught and logged below.
                        if ((objContentPanedataContext as MainWindowViewModel).MainModel != null)
                        {
                            (objContentPanedataContext as MainWindowViewModel).MainModel.LoginModel.IsWindowInActive = !isEnable;
                            (objContentPanedataContext as MainWindowViewModel).MainModel.LoginModel.FireNotifyChanged();

                            (objContentPanedataContext as MainWindowViewModel).MainModel.InternetConnectionModel.IsWindowInActive = !isEnable;
                            (objContentPanedataContext as MainWindowViewModel).MainModel.InternetConnectionModel.FireNotifyChanged();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.GetInstance().WriteLog(String.Format("Enable/Disable controls in content pane - {0}", ex.Message), LogLevelStates.Error);
            }
        }

        /// <summary>
        /// Hides the modal dialog and enables the controls of the parent grid again.
        /// </summary>
        private void HideHandlerDialog()
        {
            // Re-enables the window before clearing the content, so the window is usable again
            // even if a later step fails.
            this.EnableControlsInsideAGrid(true);
            this.ControlPane.Content = null;
            this.Visibility = Visibility.Collapsed;
            // Resets the header and close setting so the next dialog does not inherit them from
            // this one.
            this.BindingViewModel.Header = null;
            this.BindingViewModel.DisableCloseAction = false;
        }

        #endregion

        #endregion

        #region Display handler dialog depends on the condition
        /// <summary>
        /// Display modal dialog dynamically with the passed user control in the application
        /// </summary>
        /// <param name="obj">User control</param>
        public void ShowHandlerDialog(UserControl obj)
        {
            this.ControlPane.Content = obj;
            // The dialog takes the hosted control's DataContext so the header and buttons bind to
            // that control's view model.
            this.DataContext = obj.DataContext;
            if (this.DataContext is ModalDialogViewModel)
            {
                (this.DataContext as ModalDialogViewModel).DelegateCancel = new ModalDialogViewModel.Cancel(this.HideHandlerDialog);
            }

            this.UpdateLayout();
            // The content spans both columns, so it also covers the column that holds the close
            // button.
            Grid.SetColumnSpan(this.ControlPane, 2);
            this.Visibility = Visibility.Visible;
            // Done after the dialog is made visible; the dialog keeps itself enabled while its
            // siblings are disabled.
            this.EnableControlsInsideAGrid(false);
            // Shown on every call, because the overload taking hideCloseButton may have collapsed
            // it earlier.
            this.btnClose.Visibility = Visibility.Visible;

            this.ControlPane.Focus();
            //// Enter In Unloaded Event it explicitaly raise GarbageCollection
            obj.Unloaded += new RoutedEventHandler(this.ModalDialog_Unloaded);
        }


        /// <summary>
        /// Display modal dialog dynamically with the passed user control in the application
        /// </summary>
        /// <param name="obj">User control</param>
        /// <param name="hideCloseButton">Hide close button</param>
        public void ShowHandlerDialog(UserControl obj, bool hideCloseButton)
        {
            // Runs the full show first, so DataContext is set before it is checked below.
            this.ShowHandlerDialog(obj);
            if (hideCloseButton)
            {
                if (this.DataContext is ModalDialogViewModel)
                {
                    (this.DataContext as ModalDialogViewModel).HideCloseButton = hideCloseButton;
                }

                // When hideCloseButton is false nothing changes here, and the button stays visible
                // as the base overload left it.
                this.btnClose.Visibility = Visibility.Collapsed;
            }
        }

        #endregion
    }
}
