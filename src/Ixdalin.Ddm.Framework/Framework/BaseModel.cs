using System.ComponentModel;
using System.Xml.Serialization;

namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// Base of the bindable models.
    /// </summary>
    public abstract class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set while a modal dialog covers the window, so bound inputs are disabled.
        /// </summary>
        [XmlIgnore]
        public bool IsWindowInActive { get; set; }

        /// <summary>
        /// Tells the bindings that every property may have changed.
        /// </summary>
        public void FireNotifyChanged()
        {
            this.OnPropertyChanged(string.Empty);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
