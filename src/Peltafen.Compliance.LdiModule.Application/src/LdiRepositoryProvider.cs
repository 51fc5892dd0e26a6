/*
 * Describes the module's tables in the "Ldi" schema as Repository objects, each holding a lookup
 * name, display name, alias, table name and typed column list, and serves them per tenant through
 * the RepositoryProvider contract. Both public methods check the tenant id first and then call
 * Initialize. On its first run, Initialize builds the _repositories list. The list stays empty
 * when the tenant lacks the "Ldi" feature; otherwise it gets every description whose
 * TryInitialize_ builder succeeded. Lookup and listing then read that cached list and return
 * already-completed tasks, so this class itself runs no query.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Registered through ITransientDependency, so ABP's container creates a new instance for each
    /// resolution, and the cached list lasts only as long as that instance.
    /// </summary>
    public class LdiRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Null means "not built yet". After the first Initialize call it holds the result for the
        /// tenant id passed on that call, and later calls on this instance reuse it whatever tenant
        /// id they pass.
        /// </summary>
        private List<Repository> _repositories;

        public LdiRepositoryProvider()
        {
            // Points the inherited L lookups used below at the same "Ldi" source the feature
            // labels use.
            LocalizationSourceName = "Ldi";
            // The null marker is what makes the first Initialize call build the list.
            _repositories = null;
        }

        public override string Caption
        {
            // Looked up on every get, so the caption follows the current culture.
            get { return L("LdiRepositoryProvider"); }
        }

        /// <summary>
        /// The result is null, inside the task, when no description has exactly this Name. The
        /// match uses ordinal string equality, so "ldi.evaluation" does not find "Ldi.Evaluation".
        /// </summary>
        public override Task<Repository> GetRepositoryAsync(int? tenantId, string name)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // Must come after the tenant check, because Initialize reads tenantId.Value, which
            // throws InvalidOperationException when tenantId is null.
            Initialize(tenantId);
            return Task.FromResult(_repositories.FirstOrDefault(x => x.Name == name));
        }

        public override Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            Initialize(tenantId);
            // Sorted by localized DisplayName on every call, so the returned order follows the
            // translated texts rather than the order in which Initialize added the entries.
            return Task.FromResult(_repositories.OrderBy(x => x.DisplayName).AsEnumerable());
        }

        private void Initialize(int? tenantId)
        {
            // The fill happens once per instance; later calls skip the whole block, including the
            // feature check.
            if (_repositories == null)
            {
                // The list is assigned before the feature check. A tenant without "Ldi" therefore
                // caches an empty list, and the public methods then return null and an empty
                // sequence.
                _repositories = new List<Repository>();
                if (!FeatureChecker.IsEnabled(tenantId.Value, "Ldi"))
                    return;

                // The builders are independent. When one returns false, only that description is
                // left out and the remaining ones are still tried and added.
                if (TryInitialize_Evaluation(out var repo0))
                    _repositories.Add(repo0);

                if (TryInitialize_EvaluationMatch(out var repo1))
                    _repositories.Add(repo1);

                if (TryInitialize_HostSource(out var repo2))
                    _repositories.Add(repo2);

                if (TryInitialize_HostSourceKind(out var repo3))
                    _repositories.Add(repo3);

                if (TryInitialize_PersonControlRecord(out var repo4))
                    _repositories.Add(repo4);
            }
        }

        /// <summary>
        /// Builds the description of table Ldi.Evaluation. Name ("Ldi.Evaluation") is the key
        /// GetRepositoryAsync matches. Each column maps a Name to the physical ColumnName with a
        /// DataType. Id and TenantId keep literal names, while the other column Names are localized
        /// texts. PersonId is nullable and tagged with InformationKind "PersonId".
        /// </summary>
        private bool TryInitialize_Evaluation(out Repository repository)
        {
            try
            {
                repository = new Repository
                {
                    Name = "Ldi.Evaluation",
                    DisplayName = L("Ldi.Evaluation"),
                    Alias = "LdiEvaluation",
                    Schema = "Ldi",
                    TableOrViewName = "Evaluation",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Number },
                        new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.CreatedOnUtc"), ColumnName = "CreatedOnUtc", DataType = DataType.Date },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.PersonId"), ColumnName = "PersonId", DataType = DataType.Number, IsNullable = true, InformationKind = "PersonId" },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.SearchedName"), ColumnName = "SearchedName", DataType = DataType.String, CharacterLength = 256, IsNullable = true },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.SearchedDocument"), ColumnName = "SearchedDocument", DataType = DataType.String, CharacterLength = 256, IsNullable = true },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.SearchedIdTributaria"), ColumnName = "SearchedIdTributaria", DataType = DataType.String, CharacterLength = 256, IsNullable = true },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.IncludesOwnSources"), ColumnName = "IncludesOwnSources", DataType = DataType.Boolean },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.MatchCount"), ColumnName = "MatchCount", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.SystemResult"), ColumnName = "SystemResult", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.EvaluationResult"), ColumnName = "EvaluationResult", DataType = DataType.String, CharacterLength = 24 },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.EvaluatedOnUtc"), ColumnName = "EvaluatedOnUtc", DataType = DataType.Date, IsNullable = true },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Opinion"), ColumnName = "Opinion", DataType = DataType.Memo, IsNullable = true }
                    }
                };
            }
            catch
            {
                // Any exception thrown while building, from L or from the object initializers, is
                // swallowed. The method reports false with a null out value instead of letting the
                // exception reach Initialize.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Describes Ldi.EvaluationMatch. Its Name extends the parent's key as
        /// "Ldi.Evaluation.Match", and its localized keys use the same prefix. EvaluationId,
        /// SourceId and SourceKindId keep literal names. Name allows 512 characters, while Document
        /// and IdTributaria allow 100 and may be null.
        /// </summary>
        private bool TryInitialize_EvaluationMatch(out Repository repository)
        {
            try
            {
                repository = new Repository
                {
                    Name = "Ldi.Evaluation.Match",
                    DisplayName = L("Ldi.Evaluation.Match"),
                    Alias = "LdiEvaluationMatch",
                    Schema = "Ldi",
                    TableOrViewName = "EvaluationMatch",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Number },
                        new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Amount },
                        new RepositoryColumn { Name = "EvaluationId", ColumnName = "EvaluationId", DataType = DataType.Number },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.EvaluationResult"), ColumnName = "EvaluationResult", DataType = DataType.String, CharacterLength = 24 },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.Score"), ColumnName = "Score", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.IsDocumentMatch"), ColumnName = "IsDocumentMatch", DataType = DataType.Boolean },
                        new RepositoryColumn { Name = "SourceId", ColumnName = "SourceId", DataType = DataType.Amount },
                        new RepositoryColumn { Name = "SourceKindId", ColumnName = "SourceKindId", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.Name"), ColumnName = "Name", DataType = DataType.String, CharacterLength = 512 },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.Document"), ColumnName = "Document", DataType = DataType.String, CharacterLength = 100, IsNullable = true },
                        new RepositoryColumn { Name = L("Ldi.Evaluation.Match.IdTributaria"), ColumnName = "IdTributaria", DataType = DataType.String, CharacterLength = 100, IsNullable = true }
                    }
                };
            }
            catch
            {
                // Same failure handling as the other builders: null plus false, so only this
                // description is dropped.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Describes Ldi.HostSource. Unlike the evaluation tables it has no TenantId column, and
        /// its string columns set no CharacterLength. Only Description is marked nullable.
        /// </summary>
        private bool TryInitialize_HostSource(out Repository repository)
        {
            try
            {
                repository = new Repository
                {
                    Name = "Ldi.HostSource",
                    DisplayName = L("Ldi.HostSource"),
                    Alias = "LdiHostSource",
                    Schema = "Ldi",
                    TableOrViewName = "HostSource",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Amount },
                        new RepositoryColumn { Name = "KindId", ColumnName = "KindId", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.HostSource.Name"), ColumnName = "Name", DataType = DataType.String },
                        new RepositoryColumn { Name = L("Ldi.HostSource.Caption"), ColumnName = "Caption", DataType = DataType.String },
                        new RepositoryColumn { Name = L("Ldi.HostSource.Description"), ColumnName = "Description", DataType = DataType.String, IsNullable = true }
                    }
                };
            }
            catch
            {
                // A failure here leaves HostSource out of the list, while HostSourceKind and
                // PersonControlRecord are still tried.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Describes Ldi.HostSourceKind with three columns: an Id and the localized Code and Legend
        /// strings, neither of them nullable.
        /// </summary>
        private bool TryInitialize_HostSourceKind(out Repository repository)
        {
            try
            {
                repository = new Repository
                {
                    Name = "Ldi.HostSourceKind",
                    DisplayName = L("Ldi.HostSourceKind"),
                    Alias = "LdiHostSourceKind",
                    Schema = "Ldi",
                    TableOrViewName = "HostSourceKind",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Amount },
                        new RepositoryColumn { Name = L("Ldi.HostSourceKind.Code"), ColumnName = "Code", DataType = DataType.String },
                        new RepositoryColumn { Name = L("Ldi.HostSourceKind.Legend"), ColumnName = "Legend", DataType = DataType.String }
                    }
                };
            }
            catch
            {
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Describes Ldi.PersonControlRecord. Id, TenantId, CreatedOnUtc and LastCheckedExecutionId
        /// are marked IsInternal and keep literal names, while the other columns get localized
        /// names. Unlike in Evaluation, PersonId here is not nullable, and it carries the same
        /// InformationKind "PersonId" tag. LastExecutionId is a 256-character string, while
        /// LastEvaluationId is numeric.
        /// </summary>
        private bool TryInitialize_PersonControlRecord(out Repository repository)
        {
            try
            {
                repository = new Repository
                {
                    Name = "Ldi.PersonControlRecord",
                    DisplayName = L("Ldi.HostSourceKind"),
                    Alias = "LdiPersonControlRecord",
                    Schema = "Ldi",
                    TableOrViewName = "PersonControlRecord",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Number, IsInternal = true },
                        new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Amount, IsInternal = true },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.PersonId"), ColumnName = "PersonId", DataType = DataType.Number, InformationKind = "PersonId" },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.ControlId"), ColumnName = "ControlId", DataType = DataType.Number },
                        new RepositoryColumn { Name = "CreatedOnUtc", ColumnName = "CreatedOnUtc", DataType = DataType.Date, IsInternal = true },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.State"), ColumnName = "State", DataType = DataType.String, CharacterLength = 64 },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.LastEvaluationId"), ColumnName = "LastEvaluationId", DataType = DataType.Number },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.LastExecutionId"), ColumnName = "LastExecutionId", DataType = DataType.String, CharacterLength = 256 },
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.LastCheckedOnUtc"), ColumnName = "LastCheckedOnUtc", DataType = DataType.Date},
                        new RepositoryColumn { Name = L("Ldi.PersonControlRecord.CheckedOnFechaNovedad"), ColumnName = "CheckedOnFechaNovedad", DataType = DataType.Date },
                        new RepositoryColumn { Name = "LastCheckedExecutionId", ColumnName = "LastCheckedExecutionId", DataType = DataType.String, CharacterLength = 256, IsInternal = true }
                    }
                };
            }
            catch
            {
                // Catching here keeps a failure in this last builder from discarding the four
                // descriptions already added.
                repository = null;
                return false;
            }

            // Reached only when the initializer completed, so the out value is a fully built
            // description.
            return true;
        }
    }
}
