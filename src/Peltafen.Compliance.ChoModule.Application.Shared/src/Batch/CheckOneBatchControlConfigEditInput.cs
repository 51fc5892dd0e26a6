/*
 * Input for creating or editing a batch control config, checked by ABP validation attributes and
 * cleaned up by Normalize.
 */
using Abp.Runtime.Validation;
using System.ComponentModel.DataAnnotations;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlConfigEditInput : IShouldNormalize
{
    /// <summary>
    /// A null Id passes the range check; any set Id must be at least 1.
    /// </summary>
    [Range(1, long.MaxValue)]
    public long? Id { get; set; }

    [Required]
    [MaxLength(50)]
    public string Name { get; set; }

    [Required]
    [MaxLength(128)]
    public string SegmentName { get; set; }

    public bool SearchModifiedPeopleOnly { get; set; }

    public void Normalize()
    {
        // Turns a blank name into null and trims others, e.g. "  Daily  " becomes "Daily".
        Name = !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : null;
    }
}
