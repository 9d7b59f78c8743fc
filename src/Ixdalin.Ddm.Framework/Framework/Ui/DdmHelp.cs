namespace Ixdalin.Ddm.Framework.Ui
{
    /// <summary>
    /// The help of the DDM program.
    /// </summary>
    public static class DdmHelp
    {
        /// <summary>
        /// The language in which the help opens.
        /// </summary>
        public static string ToolLanguage { get; set; }
    }
}
