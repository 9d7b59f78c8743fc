/*
 * Serves the tray icons from .ico resources embedded in this assembly. Each property read opens
 * the named resource again and builds a new Icon from it.
 */
namespace Ixdalin.Ddm.Ui.Properties
{
    using System.Drawing;

    /// <summary>
    /// The tray icons of the DDM program, embedded in its assembly.
    /// </summary>
    internal static class Resources
    {
        internal static Icon NDDM_Active
        {
            get { return ReadIcon("NDDM_Active"); }
        }

        internal static Icon NDDM_Failure
        {
            get { return ReadIcon("NDDM_Failure"); }
        }

        internal static Icon NDDM_Downloading
        {
            get { return ReadIcon("NDDM_Downloading"); }
        }

        internal static Icon NDDM_Inactive
        {
            get { return ReadIcon("NDDM_Inactive"); }
        }

        /// <summary>
        /// The resource name is built as Ixdalin.Ddm.Ui.Resources.&lt;name&gt;.ico, so NDDM_Active
        /// reads Ixdalin.Ddm.Ui.Resources.NDDM_Active.ico; a renamed or moved icon file must still
        /// match this pattern.
        /// </summary>
        private static Icon ReadIcon(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Ixdalin.Ddm.Ui.Resources." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
