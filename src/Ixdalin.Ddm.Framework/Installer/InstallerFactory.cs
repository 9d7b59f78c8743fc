using System;

namespace Ixdalin.Ddm.Installer
{
    /// <summary>
    /// Creates the installer of a product.
    /// </summary>
    public static class InstallerFactory
    {
        /// <summary>
        /// The installer of the product, whose releases lie in the history folder.
        /// </summary>
        /// <param name="historyFolder">The download folder, which holds the history files</param>
        /// <param name="productName">The product, as the download history names it</param>
        /// <param name="ikey">The IKey of the contract; may be empty or null</param>
        public static BaseInstaller CreateInstaller(string historyFolder, string productName, string ikey)
        {
            productName = productName.Trim();
            if (EsiInstaller.EsiProductName.Equals(productName, StringComparison.OrdinalIgnoreCase))
            {
                return new EsiInstaller(historyFolder, ikey);
            }

            return new ProductInstaller(historyFolder, productName);
        }
    }
}
