using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ddm.Dto;

namespace Ixdalin.Ddm.Contracts
{
    /// <summary>
    /// The archives of the ESI[tronic] 2.0 contracts.
    /// </summary>
    public class EsiContract
    {
        private readonly MainDto mainModel;

        public EsiContract(MainDto mainModel)
        {
            this.mainModel = mainModel;
        }

        /// <summary>
        /// Checks and enables the archives of the product that the qualifiers name; leaves the others as they are.
        /// </summary>
        /// <returns>The product</returns>
        public ProductInfoDto SelectArchive(ProductInfoDto product, List<string> qualifiers)
        {
            foreach (var archival in product.SelectedArchivals.Where(item => qualifiers != null && qualifiers.Contains(item.Qualifier, StringComparer.OrdinalIgnoreCase)))
            {
                archival.IsChecked = true;
                archival.IsEnabled = true;
            }

            return product;
        }
    }
}
