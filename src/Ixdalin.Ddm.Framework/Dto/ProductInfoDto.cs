using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixdalin.Ddm.Dto.Service;
using Ixdalin.Ddm.Framework;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// A product of the customer with its contracts and the choices made for its downloads.
    /// </summary>
    public class ProductInfoDto : BaseModel, ICloneable
    {
        private ContractDto selectedContract;
        private bool isSelected;
        private bool isAllInfoType;
        private bool downloadRestricted;
        private bool isFullRelease;
        private bool canUpdateIkey;
        private bool hasSmartInfotype;

        public ProductInfoDto()
        {
            this.Contracts = new List<ContractDto>();
            this.SelectedArchivals = new List<ArchivalInfoDto>();
            this.LanguageCollection = new ObservableCollection<LanguageSpecificInfoDto>();
            this.IsFullRelease = true;
        }

        public string Name { get; set; }

        /// <summary>
        /// The GUID of the product's installer.
        /// </summary>
        public string ProductGuid { get; set; }

        /// <summary>
        /// The contracts; the first is the all-infotype contract (ContractId "0").
        /// </summary>
        public List<ContractDto> Contracts { get; set; }

        /// <summary>
        /// The contract whose key the releases are fetched for.
        /// </summary>
        public ContractDto SelectedContract
        {
            get
            {
                return this.selectedContract;
            }

            set
            {
                this.selectedContract = value;
                this.OnPropertyChanged("SelectedContract");
            }
        }

        /// <summary>
        /// Whether the product's updates are downloaded.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        public bool IsAllInfoType
        {
            get
            {
                return this.isAllInfoType;
            }

            set
            {
                this.isAllInfoType = value;
                this.OnPropertyChanged("IsAllInfoType");
            }
        }

        public bool DownloadRestricted
        {
            get
            {
                return this.downloadRestricted;
            }

            set
            {
                this.downloadRestricted = value;
                this.OnPropertyChanged("DownloadRestricted");
            }
        }

        /// <summary>
        /// Whether the full release is downloaded rather than a selection of it.
        /// </summary>
        public bool IsFullRelease
        {
            get
            {
                return this.isFullRelease;
            }

            set
            {
                this.isFullRelease = value;
                this.OnPropertyChanged("IsFullRelease");
            }
        }

        public bool CanUpdateIkey
        {
            get
            {
                return this.canUpdateIkey;
            }

            set
            {
                this.canUpdateIkey = value;
                this.OnPropertyChanged("CanUpdateIkey");
            }
        }

        public bool HasSmartInfotype
        {
            get
            {
                return this.hasSmartInfotype;
            }

            set
            {
                this.hasSmartInfotype = value;
                this.OnPropertyChanged("HasSmartInfotype");
            }
        }

        /// <summary>
        /// The archives of the product, checked where the selected contract includes them.
        /// </summary>
        public List<ArchivalInfoDto> SelectedArchivals { get; set; }

        public ObservableCollection<LanguageSpecificInfoDto> LanguageCollection { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A contract of the customer on a product.
    /// </summary>
    public class ContractDto
    {
        public ContractedProductDto ContractedProduct { get; set; }

        /// <summary>
        /// The contract number; "0" is the all-infotype contract.
        /// </summary>
        public string ContractId { get; set; }

        /// <summary>
        /// The contract key, for which the server offers the releases.
        /// </summary>
        public string IKey { get; set; }

        public string SmartIKey { get; set; }

        /// <summary>
        /// The PC that the contract is for.
        /// </summary>
        public string NepName { get; set; }
    }

    /// <summary>
    /// An archive of a product (its code is a contract qualifier).
    /// </summary>
    public class ArchivalInfoDto : BaseModel, ICloneable
    {
        private bool isChecked;
        private bool isEnabled;

        public string Qualifier { get; set; }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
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

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A language in which a product's content can be downloaded.
    /// </summary>
    public class LanguageSpecificInfoDto : BaseModel, ICloneable
    {
        private bool isChecked;

        public string Language { get; set; }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
