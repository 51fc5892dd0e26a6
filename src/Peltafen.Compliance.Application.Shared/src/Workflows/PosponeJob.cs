/*
 * Postpones a job to a date with a comment; [Required] cannot reject the DateTime, so an omitted
 * one is DateTime.MinValue.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class PosponeJob
    {
        [Required]
        public string JobId { get; set; }

        [Required]
        public DateTime PosponeTo { get; set; }

        [Required]
        public string Comment { get; set; }
    }
}
