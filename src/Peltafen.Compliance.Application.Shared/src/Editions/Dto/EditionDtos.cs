using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Editions.Dto
{
    /// <summary>
    /// An edition as created.
    /// </summary>
    public class EditionCreateDto
    {
        public string DisplayName { get; set; }

        public decimal? MonthlyPrice { get; set; }

        public decimal? AnnualPrice { get; set; }
    }

    /// <summary>
    /// An edition as edited.
    /// </summary>
    public class EditionEditDto
    {
        public int? Id { get; set; }

        public string DisplayName { get; set; }

        public decimal? MonthlyPrice { get; set; }

        public decimal? AnnualPrice { get; set; }
    }

    /// <summary>
    /// An edition as shown with a tenant.
    /// </summary>
    public class EditionInfoDto : EntityDto
    {
        public string DisplayName { get; set; }

        public decimal? MonthlyPrice { get; set; }

        public decimal? AnnualPrice { get; set; }
    }

    /// <summary>
    /// An edition as listed.
    /// </summary>
    public class EditionListDto : EntityDto
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public decimal? MonthlyPrice { get; set; }

        public decimal? AnnualPrice { get; set; }
    }

    /// <summary>
    /// An edition as offered for selection.
    /// </summary>
    public class EditionSelectDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A feature as offered for selection.
    /// </summary>
    public class FlatFeatureSelectDto
    {
        public string ParentName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// The input a feature's value is entered with.
    /// </summary>
    public class FeatureInputTypeDto
    {
        public string Name { get; set; }

        public LocalizableComboboxItemSourceDto ItemSource { get; set; }
    }

    /// <summary>
    /// The items of a combo box input.
    /// </summary>
    public class LocalizableComboboxItemSourceDto
    {
        public System.Collections.ObjectModel.Collection<LocalizableComboboxItemDto> Items { get; set; }
    }

    /// <summary>
    /// One item of a combo box input.
    /// </summary>
    public class LocalizableComboboxItemDto
    {
        public string Value { get; set; }

        public string DisplayText { get; set; }
    }
}
