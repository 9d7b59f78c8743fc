namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// Severity of an information bar message.
    /// </summary>
    public enum MessageType
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// A message for the information bar of one tab.
    /// </summary>
    public class InformationBarModel
    {
        public string Message { get; set; }

        public MessageType Type { get; set; }

        /// <summary>
        /// The tab that shows the message; empty for every tab.
        /// </summary>
        public string TabName { get; set; }

        /// <summary>
        /// The bar's background colour, set from the type by SetTheme.
        /// </summary>
        public string Background { get; set; }

        public void SetTheme()
        {
            this.Background = this.Type == MessageType.High ? "#FFE8A0A0" : this.Type == MessageType.Medium ? "#FFF5DC8C" : "#FFDCE6F0";
        }
    }
}
