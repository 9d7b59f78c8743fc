using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Ixdalin.Ddm.ViewModel.Ui
{
    /// <summary>
    /// The view model of the modal dialog's header and buttons; every dialog's view model derives
    /// from it.
    /// </summary>
    public class ModalDialogViewModel : INotifyPropertyChanged
    {
        private string header;

        private string backButtonContent;

        private string nextButtonContent;

        private string commandParameter;

        public ModalDialogViewModel()
        {
            this.CloseCommand = new DelegateCommand(parameter => this.Close());
            this.BackCommand = new DelegateCommand(parameter => this.Back());
            this.NextCommand = new DelegateCommand(this.Next);
            this.OkCommand = new DelegateCommand(parameter => this.Ok());
        }

        /// <summary>
        /// Hides the dialog.
        /// </summary>
        public delegate void Cancel();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by the dialog when it shows this view model; closes the dialog.
        /// </summary>
        public Cancel DelegateCancel { get; set; }

        public bool HideCloseButton { get; set; }

        /// <summary>
        /// Turns the close button's action off, while work is running.
        /// </summary>
        public bool DisableCloseAction { get; set; }

        public string Header
        {
            get { return this.header; }
            set { this.SetProperty(ref this.header, value); }
        }

        public string BackButtonContent
        {
            get { return this.backButtonContent; }
            set { this.SetProperty(ref this.backButtonContent, value); }
        }

        public string NextButtonContent
        {
            get { return this.nextButtonContent; }
            set { this.SetProperty(ref this.nextButtonContent, value); }
        }

        /// <summary>
        /// The parameter of the next button, which tells the next command which screen is shown.
        /// </summary>
        public string CommandParameter
        {
            get { return this.commandParameter; }
            set { this.SetProperty(ref this.commandParameter, value); }
        }

        public ICommand CloseCommand { get; private set; }

        public ICommand BackCommand { get; private set; }

        public ICommand NextCommand { get; private set; }

        public ICommand OkCommand { get; private set; }

        /// <summary>
        /// The back (cancel) button; it closes the dialog unless a view model does more.
        /// </summary>
        protected virtual void Back()
        {
            this.Close();
        }

        /// <summary>
        /// The next (continue) button.
        /// </summary>
        protected virtual void Next(object parameter)
        {
        }

        /// <summary>
        /// The OK button.
        /// </summary>
        protected virtual void Ok()
        {
        }

        protected void Close()
        {
            if (!this.DisableCloseAction)
            {
                this.DelegateCancel?.Invoke();
            }
        }

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            this.OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
