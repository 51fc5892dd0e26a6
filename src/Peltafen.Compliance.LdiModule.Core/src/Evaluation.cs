/*
 * Maps one screening evaluation to the Ldi schema: what was searched, how many matches were found,
 * the system result and the reviewer result, and who created and evaluated it. Evaluations link to
 * each other through PrevEvaluationId and NextEvaluationId. Their match, bulletin and label
 * collections start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// The index is not unique, so the same Identification can appear in many evaluations of one
/// tenant.
/// </summary>
[Table("Evaluation", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(Identification), nameof(NextEvaluationId), nameof(TenantId), IsUnique = false, Name = "IX_Evaluation_1")]
public class Evaluation : Entity<long>
{
	public long? PrevEvaluationId { get; set; }

	public long? NextEvaluationId { get; set; }

	[Required]
	public int TenantId { get; set; }

	[Required]
	public DateTime CreatedOnUtc { get; set; }

	[Required]
	public long CreatedById { get; set; }

	[Required]
	[Column(TypeName = "nvarchar(128)")]
	public LdiServiceKind ServiceKind { get; set; }

	[Required]
	[MaxLength(256)]
	public string Identification { get; set; }

	public long? PersonId { get; set; }

	[MaxLength(256)]
	public string SearchedName { get; set; }

	[MaxLength(128)]
	public string SearchedDocument { get; set; }

	[MaxLength(128)]
	public string SearchedIdTributaria { get; set; }

	public bool IncludesOwnSources { get; set; }

	[Required]
	public int MatchCount { get; set; }

	[Required]
	public MatchResult SystemResult { get; set; }

	/// <summary>
	/// EvaluationResult is stored as its member name in nvarchar(24), while SystemResult has no
	/// column type and keeps the provider's default mapping.
	/// </summary>
	[Required]
	[Column(TypeName = "nvarchar(24)")]
	public EvaluationResultType EvaluationResult { get; set; }

	public long? EvaluatedById { get; set; }

	public DateTime? EvaluatedOnUtc { get; set; }

	public User CreatedBy { get; set; }

	public User EvaluatedBy { get; set; }

	public Evaluation NextEvaluation { get; set; }

	public ICollection<EvaluationMatch> Matches { get; set; } = new List<EvaluationMatch>();

	public List<EvaluationBulletin> Bulletins { get; set; } = new List<EvaluationBulletin>();

	/// <summary>
	/// The labels given to the evaluation as a whole (the tags of its matches and bulletins).
	/// </summary>
	public ICollection<EvaluationLabel> Labels { get; set; } = new List<EvaluationLabel>();
}
