/*
 * Fetches the logged-in customer's products from the server's "products" answer and builds one
 * ProductInfoDto per Product element. Each product gets an extra first contract that merges its
 * real contracts, and that contract starts selected. The result is reported through OnCompleted.
 * GetContracts depends on MainModel being set, because it writes MainModel.Products and
 * ReadProduct reads MainModel.History. Once IsContractFetched is true, later calls return at once
 * without calling the server or raising OnCompleted.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Ixdalin.Ddm.Dto;
using Ixdalin.Ddm.Dto.Service;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Contracts
{
    /// <summary>
    /// The customer's products and contracts, fetched from the DDM server once per login.
    /// </summary>
    public class ContractInfo : BaseCore
    {
        public MainDto MainModel { get; set; }

        /// <summary>
        /// The information bar text of the DownloadContent tab.
        /// </summary>
        public string DefaultMessage { get; set; }

        /// <summary>
        /// Raised with the result of a fetch, for the information bar of the DownloadContent tab.
        /// </summary>
        public event Action<InformationBarModel> OnCompleted;

        /// <summary>
        /// Fetches the products and contracts of the logged-in customer into MainModel.Products, unless
        /// they were fetched in this session (BaseCore.IsContractFetched).
        /// </summary>
        /// <returns>Whether MainModel.Products holds the customer's products</returns>
        public bool GetContracts()
        {
            LogManager.GetInstance().WriteLog(">> Get contracts", LogLevelStates.Debug);
            // This early return also skips OnCompleted, so the information bar keeps whatever it
            // showed last.
            if (IsContractFetched)
            {
                return true;
            }

            var information = new InformationBarModel { TabName = "DownloadContent" };
            try
            {
                // The products are gathered in a local collection and assigned only after every
                // element is read, so a WebException partway through leaves the earlier
                // MainModel.Products in place.
                var products = new ObservableCollection<ProductInfoDto>();
                foreach (var element in CallServer("products").Elements("Product"))
                {
                    products.Add(this.ReadProduct(element));
                }

                this.MainModel.Products = products;
                IsContractFetched = true;
                // An empty answer still counts as fetched: IsContractFetched becomes true and the
                // bar shows the "no contracts" text at Medium.
                information.Message = products.Count > 0 ? this.DefaultMessage : CommonMethods.GetLocalizedText("lblNoContracts", "No contracts found.");
                information.Type = products.Count > 0 ? MessageType.Low : MessageType.Medium;
            }
            catch (WebException ex)
            {
                LogManager.GetInstance().WriteLog("Get contracts failed - " + ex.Message, LogLevelStates.Error);
                // Only a 401 status selects the not-logged-in text; every other web failure
                // reports the server as unavailable. IsContractFetched stays false, so the next
                // call tries again.
                information.Message = GetStatusCode(ex) == (int)HttpStatusCode.Unauthorized ? CommonMethods.GetLocalizedText("MessageUnauthorized", "Not logged in.") : CommonMethods.GetLocalizedText("MessageServiceNotAvailable", "The DDM server is not available.");
                information.Type = MessageType.High;
            }

            this.OnCompleted?.Invoke(information);
            LogManager.GetInstance().WriteLog("<< Get contracts - " + IsContractFetched, LogLevelStates.Debug);
            return IsContractFetched;
        }

        /// <summary>
        /// A product of the server's answer; its first contract is the all-infotype contract, which
        /// includes every qualifier of the others.
        /// </summary>
        private ProductInfoDto ReadProduct(XElement element)
        {
            string name = (string)element.Attribute("Name");
            var product = new ProductInfoDto { Name = name, ProductGuid = (string)element.Attribute("Guid") };
            // A missing Qualifiers attribute gives an empty list and a missing DownloadRestricted
            // gives false. For example, "A, B,,C" becomes A, B, C, because empty entries are
            // dropped and each entry is trimmed.
            var contracts = element.Elements("Contract").Select(item => new ContractDto
            {
                ContractId = (string)item.Attribute("Id"),
                IKey = (string)item.Attribute("IKey"),
                SmartIKey = (string)item.Attribute("SmartIKey"),
                NepName = (string)item.Attribute("NepName"),
                ContractedProduct = new ContractedProductDto
                {
                    Name = name,
                    DownloadRestricted = (bool?)item.Attribute("DownloadRestricted") ?? false,
                    Qualifiers = ((string)item.Attribute("Qualifiers") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(qualifier => qualifier.Trim()).ToList()
                }
            }).ToList();
            // Duplicates are found ignoring case and the first spelling is kept. For example,
            // contracts with "A,b" and "B,c" give A, b, c.
            var qualifiers = contracts.SelectMany(item => item.ContractedProduct.Qualifiers).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // This merged contract is restricted only when at least one contract exists and every
            // contract is restricted. A product with no contracts gets an unrestricted merged
            // contract with no qualifiers.
            product.Contracts.Add(new ContractDto
            {
                ContractId = "0",
                IKey = string.Empty,
                ContractedProduct = new ContractedProductDto { Name = name, DownloadRestricted = contracts.Count > 0 && contracts.All(item => item.ContractedProduct.DownloadRestricted), Qualifiers = qualifiers }
            });
            product.Contracts.AddRange(contracts);
            product.SelectedContract = product.Contracts[0];
            product.IsAllInfoType = true;
            product.SelectedArchivals = qualifiers.Select(item => new ArchivalInfoDto { Qualifier = item }).ToList();
            // The product is preselected when the saved history names it, and the name is compared
            // case-sensitively.
            product.IsSelected = this.MainModel.History != null && this.MainModel.History.SelectedProducts.Any(item => item.ProductName == name);
            return product;
        }
    }
}
