using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.EntityFrameworkCore.Uow;
using Abp.Timing;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// What UpdateRegisteredEvaluation and GetAdvancedSearchOptions work with: the Ldi tables of the
    /// current unit of work, the evaluation an input describes, the usage count, the name synonyms
    /// and the search modes.
    /// </summary>
    public partial class LdiEvaluationApplicationService
    {
        /// <summary>
        /// The time zone id preferred by the user whose evaluation is being written.
        /// </summary>
        private static readonly AsyncLocal<string> emPreferredTimeZoneId = new AsyncLocal<string>();

        /// <summary>
        /// The database context (Ldi tables) of the current unit of work.
        /// </summary>
        private ComplianceDbContext LdiContext => UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

        /// <summary>
        /// The evaluation an input describes, as it is registered for the current tenant and user,
        /// with all its matches (with their hits) and bulletins, or (withItems false) without them.
        /// </summary>
        private Evaluation ToRegisteredEvaluation(OnLineEvaluationInput input, int tenantId, long userId, bool withItems = true)
        {
            var now = Clock.Now.Truncate();
            var matches = input.Matches ?? Array.Empty<OnLineEvaluationInputMatch>();
            var evaluation = new Evaluation
            {
                TenantId = tenantId,
                CreatedOnUtc = now,
                CreatedById = userId,
                ServiceKind = LdiServiceKind.OnLine,
                Identification = $"OnLine{Guid.NewGuid():B}",
                SearchedName = input.SearchedName.IsPresent() ? input.SearchedName.Trim() : null,
                SearchedDocument = input.SearchedDocument.IsPresent() ? input.SearchedDocument.Trim() : null,
                SearchedIdTributaria = input.SearchedIdTributaria.IsPresent() ? input.SearchedIdTributaria.Trim() : null,
                IncludesOwnSources = input.IncludesOwnSources,
                MatchCount = matches.Count(x => x.Hit != null && "NOT" != x.Hit.Fuente?.Kind?.Code),
                SystemResult = input.SystemResult,
                EvaluationResult = input.Evaluation,
                EvaluatedById = userId,
                EvaluatedOnUtc = now
            };

            if (!withItems)
            {
                return evaluation;
            }

            foreach (var match in matches)
            {
                evaluation.Matches.Add(new EvaluationMatch
                {
                    TenantId = tenantId,
                    EvaluationResult = match.Evaluation,
                    Score = match.Hit?.Score ?? 0,
                    IsDocumentMatch = match.Hit?.IsDocumentMatch ?? false,
                    SourceId = match.Hit?.Fuente?.Id ?? 0,
                    SourceKindId = match.Hit?.Fuente?.KindId ?? 0,
                    Name = match.Hit?.Nombre,
                    Document = match.Hit?.Documento,
                    IdTributaria = match.Hit?.IdTributaria,
                    Labels = match.Labels.SerializeLabels(),
                    Hit = match.Hit
                });
            }

            foreach (var bulletin in input.Bulletins ?? Array.Empty<OnLineEvaluationInputBulletin>())
            {
                evaluation.Bulletins.Add(new EvaluationBulletin
                {
                    TenantId = tenantId,
                    Url = bulletin.Url,
                    CountryId = bulletin.Country?.Id,
                    Region = bulletin.Region,
                    Year = bulletin.Year,
                    Highlighting = bulletin.Highlighting,
                    Labels = bulletin.Labels.SerializeLabels(),
                    Register = bulletin.Register
                });
            }

            return evaluation;
        }

        /// <summary>
        /// The labels given in an input: those of its matches and of the bulletins it registers.
        /// </summary>
        private static IEnumerable<string> InputLabels(OnLineEvaluationInput input)
        {
            return (input.Matches ?? Array.Empty<OnLineEvaluationInputMatch>())
                .SelectMany(x => x.Labels ?? Array.Empty<string>())
                .Concat((input.Bulletins ?? Array.Empty<OnLineEvaluationInputBulletin>())
                    .Where(x => x.Register)
                    .SelectMany(x => x.Labels ?? Array.Empty<string>()));
        }

        /// <summary>
        /// How many times the current tenant used a service this month.
        /// </summary>
        private async Task<int> GetServiceUsageCountAsync(LdiServiceKind kind)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var now = Clock.Now;
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind);

            return await ServiceUsageRepository.CountAsync(x =>
                x.TenantId == tenantId && x.Kind == kind && x.TimestampUtc >= monthStart);
        }

        /// <summary>
        /// The name synonyms of the setting Ldi.Tenant.NameSynonyms: one group a line, its names
        /// separated by commas (groups of fewer than two names are left out).
        /// </summary>
        private async Task<List<string[]>> GetNameSynonymsAsync()
        {
            var value = await SettingManager.GetSettingValueAsync("Ldi.Tenant.NameSynonyms");

            return (value ?? string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(group => group.Length > 1)
                .ToList();
        }

        /// <summary>
        /// The search modes: their values are those of RequireNameAndDocument.
        /// </summary>
        private List<ComboboxItemDto> GetModes()
        {
            return new List<ComboboxItemDto>
            {
                new ComboboxItemDto("false", L("Ldi.SearchMode.NameOrDocument")) { IsSelected = true },
                new ComboboxItemDto("true", L("Ldi.SearchMode.NameAndDocument"))
            };
        }
    }
}
