/*
 * Records one online compliance evaluation with its search requests, the matches and bulletins the
 * user kept, and any new user labels, all through the current unit of work's ComplianceDbContext.
 * When a previous evaluation id is given, the new record joins that evaluation's chain: it reuses
 * the chain's Identification and points back to it, while the previous record is pointed forward
 * to the new one. The evaluation row is saved first so its generated Id can key the child rows,
 * which are written by a second SaveChanges. Label tags go through RegisterUserTagsAsync, which
 * shares one list of labels already inserted during the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using IServiceProvider = System.IServiceProvider;
using HashSet = System.Collections.Generic.HashSet<string>;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpContent = System.Net.Http.HttpContent;
using HttpRequestException = System.Net.Http.HttpRequestException;
using StringContent = System.Net.Http.StringContent;
using SHttpResponseMessage = System.Net.Http.HttpResponseMessage;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {

        public async Task<OnLineEvaluationInput> RegisterEvaluationAsync( OnLineEvaluationInput input )
        {

            // Needs an active unit of work, since it reads UnitOfWorkManager.Current directly.
            var complianceDb = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
       
            var tenantId = GetCurrentTenantIdOrCrash();
            // Reading Value requires a logged-in user; a null UserId throws here.
            var userId = AbpSession.UserId!.Value;
            var now = Clock.Now.Truncate();
            Evaluation prevEvaluation = null;
            // These converters apply only to the sources search request below; the bulletins
            // request is serialized with default options.
            var jsonSrOpts = new JsonSerializerOptions();
            jsonSrOpts.Converters.Add( new HostSourceDtoReduceWriterJsonConverter() );
            jsonSrOpts.Converters.Add( new HostSourceKindDtoReduceWriterJsonConverter() );

            // Shared by every RegisterUserTagsAsync call in this registration, so a label repeated
            // across matches and bulletins is inserted only once.
            var insertedLabels=new List<string>( 32 );
            // A positive id means re-evaluation. The base must exist, belong to this tenant, and
            // not already have a successor, so each chain grows only from its latest record.
            if ( input.EvaluationId >0 )
            {
                prevEvaluation = await complianceDb.Evaluations.FirstOrDefaultAsync( x => x.Id == input.EvaluationId );
                if ( prevEvaluation == null || prevEvaluation.TenantId != tenantId || prevEvaluation.NextEvaluationId > 0 )
                    throw new UserFriendlyException(L( "Ldi.Evaluation.NotFoundOrInvalid" ) );
            }

            // A new chain gets an identification like "OnLine{…guid…}" ("B" format wraps the GUID
            // in braces); a re-evaluation keeps the previous one.
            var evaluation = new Evaluation
            {

                PrevEvaluationId = prevEvaluation?.Id,
                TenantId = tenantId,
                CreatedOnUtc = now,
                CreatedById = userId,
                ServiceKind = LdiServiceKind.OnLine,
                Identification = prevEvaluation?.Identification ?? $"OnLine{Guid.NewGuid():B}",
                SearchedName = input.SearchedName.IsPresent() ? input.SearchedName.Trim() : null,
                SearchedDocument = input.SearchedDocument.IsPresent() ? input.SearchedDocument.Trim() : null,
                SearchedIdTributaria = input.SearchedIdTributaria.IsPresent() ? input.SearchedIdTributaria.Trim() : null,
                IncludesOwnSources = input.IncludesOwnSources,
                MatchCount = ( input.Matches?.Length ?? 0 ) == 0 ? 0 : input.Matches.Count( x => !"NOT".Equals( x.Hit?.Fuente?.Kind?.Code ) ),
#pragma warning disable 618
                SystemResult = input.SystemResult,
#pragma warning restore 618
                EvaluationResult = input.Evaluation,
                EvaluatedById = userId,
                EvaluatedOnUtc = now
            };
            complianceDb.Evaluations.Add( evaluation );
            // Saved now so the store assigns evaluation.Id, which the clob row, matches, bulletins
            // and the back-link all use.
            complianceDb.SaveChanges();
            
            complianceDb.EvaluationClobData.Add( new EvaluationClobData
            {
                TenantId = tenantId,
                EvaluationId=evaluation.Id,
                Opinion = input.Opinion,
                SerializedSourcesSearchRequest = JsonSerializer.Serialize( input.SourcesSearchTerms,jsonSrOpts ),
                SerializedBulletinsSearchRequest = input.BulletinsSearchTerms != null
                    ? JsonSerializer.Serialize( input.BulletinsSearchTerms )
                    : null
            } );


            if ( prevEvaluation != null )
            {
                // After this, the check above rejects the older evaluation as a base for any later
                // registration.
                prevEvaluation.NextEvaluationId = evaluation.Id;
                complianceDb.Evaluations.Update( evaluation );
            }

            // Stored with the same "NOT" filter as MatchCount, so the stored match rows and the
            // count agree; for example three matches with one of kind "NOT" give two rows and
            // MatchCount 2.
            if ( input.Matches?.Length > 0 )
            {
                var matches = input.Matches.Where( x => !"NOT".Equals( x.Hit?.Fuente?.Kind?.Code ) );
                foreach ( var match in matches )
                {
                    var evMatch = new EvaluationMatch
                    {
                        TenantId = tenantId,
                        EvaluationId = evaluation.Id,
                        EvaluationResult = match.Evaluation,
                        Score = match.Hit.Score,
                        IsDocumentMatch = match.Hit.IsDocumentMatch,
                        SourceId = match.Hit.Fuente.Id,
                        SourceKindId = match.Hit.Fuente.KindId,
                        Name = match.Hit.Nombre,
                        Document = match.Hit.Documento,
                        IdTributaria = match.Hit.IdTributaria,
                        Labels = match.Labels.SerializeLabels(),
                        SerializedResponseDocument = JsonSerializer.Serialize( match.Hit )
                    };
                    complianceDb.EvaluationMatches.Add( evMatch );
                    await RegisterUserTagsAsync( tenantId, userId, match.Labels, insertedLabels );
                }

            }

            if ( input.Bulletins?.Length > 0 )
            {
                // Only bulletins the user flagged for registration are kept; CountryId stays null
                // when no country is set.
                var bulletins = input.Bulletins.Where( x => x.Register );
                foreach ( var bull in bulletins )
                {
                    
                    var bulletin = new EvaluationBulletin
                    {
                        TenantId = tenantId,
                        EvaluationId = evaluation.Id,
                        Url = bull.Url,
                        CountryId = bull.Country?.Id,
                        Region = bull.Region,
                        Year = bull.Year,
                        Highlighting = bull.Highlighting,
                        Labels=bull.Labels.SerializeLabels()
                    };
                    complianceDb.EvaluationBulletins.Add( bulletin );
                    await RegisterUserTagsAsync( tenantId, userId, bull.Labels, insertedLabels );
                }
            }

            complianceDb.SaveChanges();

            // The caller gets its own input back carrying the new id, which it can send as
            // EvaluationId to register a follow-up evaluation.
            input.EvaluationId = evaluation.Id;

            return input;

        }


        private async Task RegisterUserTagsAsync( int tenantId, long userId, [NotNull] string[] labels,[NotNull] List<string> insertedLabels)
        {

            // Null or empty label arrays add no tags.
            if ( labels == null || labels.Length == 0 )
                return;
            
            // The filter runs lazily per element, so a label repeated in the same array is skipped
            // after its first insert.
            foreach ( var label in  labels.Where(x=>!insertedLabels.Contains(x)))
            {
                var tag = await _tagRepo.FirstOrDefaultAsync( x =>
                    x.Value == label && x.UserId == userId && x.TenantId == tenantId );
                // An existing tag for this user and tenant is left alone and not added to
                // insertedLabels, so a later occurrence queries the repository again.
                if ( tag != null )
                    continue;

                insertedLabels.Add( label );
                // The new tag is scoped to this tenant and user only.
                await _tagRepo.InsertOrUpdateAsync( new Tag
                {
                    TenantId = tenantId,
                    UserId = userId,
                    Value = label
                } );
            }

        }

    }
}
