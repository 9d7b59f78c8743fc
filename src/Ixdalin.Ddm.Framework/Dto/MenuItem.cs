using Ixdalin.Ddm.Framework;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// A tab of the main window's menu.
    /// </summary>
    public class MenuItem : BaseModel
    {
        private string width;
        private bool showBadge;
        private bool isEnabled;

        /// <summary>
        /// The name of the tab's view class in Ixdalin.Ddm.Ui.View.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// The class name of the tab's view model, by which navigation finds the tab.
        /// </summary>
        public string ViewModel { get; set; }

        /// <summary>
        /// The tab's caption.
        /// </summary>
        public string Header { get; set; }

        public string Width
        {
            get
            {
                return this.width;
            }

            set
            {
                this.width = value;
                this.OnPropertyChanged("Width");
            }
        }

        /// <summary>
        /// Shows the badge of installable updates on the tab.
        /// </summary>
        public bool ShowBadge
        {
            get
            {
                return this.showBadge;
            }

            set
            {
                this.showBadge = value;
                this.OnPropertyChanged("ShowBadge");
            }
        }

        public bool IsEnabled
        {
            get
            {
                return this.isEnabled;
            }

            set
            {
                this.isEnabled = value;
                this.OnPropertyChanged("IsEnabled");
            }
        }
    }
}
