/*
 * Checks a stored plain-text import configuration against the repository it targets. The public
 * method deserializes the configuration JSON and finds the repository by name. It takes column
 * options from the first registered IRepositoryServices that handles that repository, then runs
 * per-column validation, which appends localized messages to a shared StringBuilder instead of
 * throwing. If any message was collected, the stored configuration is flagged invalid with those
 * messages as the reason, and false is returned.
 */
using Abp;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Extensions;
using Peltafen.Compliance.MultiTenancy;

using static Peltafen.Compliance.EntityFrameworkCore.DbContextExtensions;

namespace Peltafen.Compliance.Data.Capture.Services
{
    /// <summary>
    /// Takes the tenant and user as constructor arguments instead of reading an ambient session;
    /// they drive the tenant filter and session of the unit of work it opens.
    /// </summary>
    [Abp.MultiTenancy.MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class ImportConfigurationLoaderService
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly int? _tenantId;
        private readonly Abp.UserIdentifier _userIdentifier;

        public ImportConfigurationLoaderService(ILocalizationManager localizationManager,
                                                IUnitOfWorkManager unitOfWorkManager,
                                                int? tenantId,
                                                Abp.UserIdentifier userIdentifier)
        {
            // Argument validation
            ThrowHelper.EnsureTenantId(tenantId);
            // The localization and unit-of-work managers are required; userIdentifier may be null.
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _unitOfWorkManager = unitOfWorkManager ?? throw new ArgumentNullException(nameof(unitOfWorkManager));

            _tenantId = tenantId;
            _userIdentifier = userIdentifier;
        }

        /// <summary>
        /// Looks up keys in the "Data" localization source, which supplies every validation message
        /// below.
        /// </summary>
        private string L(string n) => this._localizationManager.GetString("Data", n);

        /// <summary>
        /// Uses the supplied <see cref="ImportConfiguration"/> to load the corresponding <see cref="Data.Repository"/> (using
        /// a <see cref="Data.RepositoryDiscoverer"/>, and the <see cref="Data.IRepositoryServices"/> to obtain its column options), and to
        /// create a <see cref="PlainTextImportConfiguration"/> by deserializing the <see cref="ImportConfiguration.SerializedImportConfiguration"/>
        /// JSON.
        /// If errors are detected, the <see cref="ImportConfiguration"/> is also updated as invalid.
        /// </summary>
        public bool LoadAndValidatePlainTextImportConfigurationAndRepository(ImportConfiguration importConfiguration,
                                        out PlainTextImportConfiguration configuration,
                                        out Repository repository,
                                        out IEnumerable<RepositoryColumnOptions> repositoryColumnsOptions)
        {

            // The three precondition checks throw before any out value is set or any database work
            // starts; an already invalid configuration is rejected rather than revalidated.
            if (importConfiguration == null)
            {
                throw new ArgumentNullException(nameof(importConfiguration));
            }

            if (importConfiguration.OriginKind != OriginKind.PlainText)
            {
                throw new ArgumentException($"Argument {nameof(importConfiguration)} is not of PlainText kind!");
            }

            if (!importConfiguration.IsValid)
            {
                throw new ArgumentException($"Argument {nameof(importConfiguration)} is already invalid!");
            }

            configuration = null;
            repository = null;
            // Options default to an empty array, not null, so callers can enumerate them even when
            // the repository is missing or no service claims it.
            repositoryColumnsOptions = Array.Empty<RepositoryColumnOptions>();

            // A separate unit of work, so the invalid flag is committed independently of any
            // caller transaction.
            using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (_unitOfWorkManager.Current.SetTenantId(_tenantId))
                {
                    using (var dbCntx = _unitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        // Runs as the stored tenant and user; a null user identifier gives a null
                        // user id.
                        using (var session = dbCntx.AbpSession.Use(_tenantId, _userIdentifier?.UserId))
                        {
                            // Try to parse configuration
                            IRepositoryServices service;

                            var d = new RepositoryDiscoverer();
                            // Each problem found is appended as one line, and the builder's length
                            // alone decides the result.
                            var errors = new StringBuilder(2048);

                            configuration = importConfiguration.SerializedImportConfiguration.DeserializeFromJson<PlainTextImportConfiguration>();

                            // A null deserialization result throws out of the method before the
                            // unit of work is completed, so nothing is written.
                            if (configuration == null)
                            {
                                throw new InvalidCastException("Unable to deserialize PlainTextImportConfiguration!");
                            }

                            // Try to load the repository (by name)
                            repository = d.FindAsync(_tenantId, importConfiguration.RepositoryName).GetAwaiter().GetResult();

                            // An unknown repository name is recorded as an error and skips the
                            // service lookup and column validation, while configuration is still
                            // returned.
                            if (repository == null)
                            {
                                errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.RepositoryNotFound"), importConfiguration.RepositoryName));
                            }
                            else
                            {
                                // Get columns metadata from Virtual Columns
                                var services = Abp.Dependency.IocManager.Instance.ResolveAll<IRepositoryServices>();
                                // Services are tried in resolution order. The first whose
                                // DoesServiceRepositoryAsync returns true supplies the options,
                                // and the loop stops; when none matches, the options stay empty.
                                try
                                {
                                    foreach (var svc in services)
                                    {
                                        service = svc;
                                        if (service.DoesServiceRepositoryAsync(_tenantId, repository.Name).GetAwaiter().GetResult())
                                        {
                                            repositoryColumnsOptions = service.GetColumnsOptionsAsync(_tenantId, repository.Name).GetAwaiter().GetResult();
                                            break;
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releasing in finally returns every resolved service to the
                                    // container, last to first, even when a call throws.
                                    for (var i = services.Length - 1; i >= 0; i--)
                                    {
                                        Abp.Dependency.IocManager.Instance.Release(services[i]);
                                    }
                                }

                                // Validate import configuration against repository metadata
                                this.ValidatePlainTextImportConfiguration(errors, configuration, repository, repositoryColumnsOptions);
                            }

                            // If errors were found, return false and update the ImportConfiguration accordingly.
                            if (errors.Length > 0)
                            {
                                // Reloads the entity by Id with change tracking so the flag can be
                                // saved; the importConfiguration object passed in is left
                                // unchanged, and nothing is written if the row is gone.
                                var ic = dbCntx.ImportConfiguration.FirstOrDefault(x => x.Id == importConfiguration.Id);
                                if (ic != null)
                                {
                                    ic.IsValid = false;
                                    // The reason holds all messages, separated by line breaks.
                                    ic.InvalidationReason = errors.ToString();
                                    dbCntx.SaveChanges();
                                }
                            }

                            // Completed in both outcomes; when there are no errors, nothing was
                            // changed.
                            uow.Complete();
                            return errors.Length == 0;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Adds one message per problem to errors and does not throw for content problems;
        /// repositoryColumnsOptions may be empty.
        /// </summary>
        private void ValidatePlainTextImportConfiguration(StringBuilder errors, PlainTextImportConfiguration config, Repository repo, IEnumerable<RepositoryColumnOptions> repositoryColumnsOptions)
        {
            // Validate the configuration by comparing it against the Repository schema/metadata

            #region Local methods

            static bool IsValueValidForColumn(string value, RepositoryColumn col)
            {
                // Parsing uses the current culture. The String and default branches apply
                // CharacterLength.
                switch (col.DataType)
                {
                    case DataType.Numeric:
                    case DataType.Number:
                    case DataType.Long:
                    case DataType.Id:
                    case DataType.BigInt:
                    {
                        // Numeric, Number, Long, Id and BigInt all accept any 64-bit integer text;
                        // "12.5" is rejected.
                        return long.TryParse(value, out var _);
                    }
                    case DataType.String:
                    {
                        // A null CharacterLength accepts any length; with CharacterLength 10,
                        // "hello world" (11 characters) fails.
                        return !(col.CharacterLength.HasValue && value.Length > col.CharacterLength);
                    }
                    case DataType.Boolean:
                    {
                        return bool.TryParse(value, out var _);
                    }
                    case DataType.Date:
                    case DataType.DateTime:
                    {
                        // Date and DateTime go through DateTime.TryParse, so the accepted formats
                        // depend on the current culture.
                        return DateTime.TryParse(value, out var _);
                    }
                    case DataType.Money:
                    {
                        // Money is checked as decimal, while Decimal below is checked as double.
                        return decimal.TryParse(value, out var _);
                    }
                    case DataType.Decimal:
                    {
                        return double.TryParse(value, out var _);
                    }
                    case DataType.Integer:
                    case DataType.MultipleCategoresSelector:
                    case DataType.Int:
                    case DataType.INT:
                    case DataType.Int32:
                    case DataType.Byte:
                    {
                        // MultipleCategoresSelector and Byte are checked as 32-bit ints, so "300"
                        // passes for Byte.
                        return int.TryParse(value, out var _);
                    }
                    case DataType.SmallInteger:
                    {
                        return short.TryParse(value, out var _);
                    }
                    case DataType.TinyInt:
                    case DataType.Options:
                    {
                        // TinyInt and Options must fit a byte: "255" passes and "300" fails.
                        return byte.TryParse(value, out var _);
                    }
                    default:
                    {
                        // Any other type is treated like text, and only the length limit applies.
                        if ((col.CharacterLength.HasValue) && (value.Length > col.CharacterLength))
                            return false;

                        return true;
                    }
                }
            }

            #endregion

            // A delimited format needs at least one separator: one of the four flags set, or a
            // non-blank OtherSeparator.
            if ((config.Format == PlainTextFormat.Delimited) &&
                (string.IsNullOrWhiteSpace(config.OtherSeparator)) &&
                (!config.TabSeparator) && (!config.CommaSeparator) && (!config.PipeSeparator) && (!config.SemicolonSeparator))
            {
                errors.AppendLine(L("Data.Capture.ImportConfiguration.Val.MissingSeparator"));
            }

            // Internal columns are never checked; messages name a column by Name, while matching
            // uses ColumnName.
            foreach (var col in repo.Columns.Where(c => !c.IsInternal))
            {
                // The first mapping with the column's ColumnName is used; any later duplicates are
                // ignored.
                var map = config.ColumnMappings.FirstOrDefault(x => x.ColumnName == col.ColumnName);
                if (map != null)
                {
                    #region Validate option if it's has option to be sure, that there are options.

                    // Applies to every mapped column that has options, whatever the mapping holds.
                    if (col.HasOptions)
                    {
                        var repoColumnOpts = repositoryColumnsOptions.FirstOrDefault(x => x.ColumnName == col.ColumnName);

                        if (repoColumnOpts == null || repoColumnOpts.Options.Count == 0)
                        {
                            errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.NoOptionsAvailable"), col.ColumnName));
                        }
                    }

                    #endregion

                    // ConstantValue should be compatible with DataType.

                    if (map.ConstantValue.IsPresent())
                    {
                        // An invalid constant is reported without checking options. A valid one
                        // must equal, as an exact string, one option value, and that check runs
                        // only when options were returned for the column.
                        if (!IsValueValidForColumn(map.ConstantValue, col))
                        {
                            errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidConstantValue"), col.Name));
                        }
                        else if (col.HasOptions)
                        {
                            var repoColumnOpts = repositoryColumnsOptions.FirstOrDefault(x => x.ColumnName == col.ColumnName);

                            if (repoColumnOpts != null)
                            {
                                if (!repoColumnOpts.Options.Any(x => x.Value == map.ConstantValue))
                                {
                                    errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidConstantValueOption"), col.Name));
                                }
                            }
                        }
                        // A constant mapping skips the default-value and origin checks.
                        continue;
                    }

                    // DefaultValue should be compatible with DataType.

                    if (map.DefaultValue.IsPresent())
                    {
                        // The default value gets the same two-step check as the constant.
                        if (!IsValueValidForColumn(map.DefaultValue, col))
                        {
                            errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidDefaultValue"), col.Name));
                        }
                        else if (col.HasOptions)
                        {
                            var repoColumnOpts = repositoryColumnsOptions.FirstOrDefault(x => x.ColumnName == col.ColumnName);

                            if (repoColumnOpts != null)
                            {
                                if (!repoColumnOpts.Options.Any(x => x.Value == map.DefaultValue))
                                {
                                    errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidDefaultValueOption"), col.Name));
                                }
                            }
                        }
                    }

                    // Origin should be "valid" (depending on format).

                    if (config.Format == PlainTextFormat.FormatString)
                    {
                        // Validate PlainTextOriginPosition for Origin and AlternatedOrigins

                        if (map.Origin?.From < 0 || map.Origin?.Length < 0)
                        {
                            errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidOrigin"), col.Name));
                        }

                        // Each alternated origin gets the same check, and null entries pass.
                        foreach (var pos in map.AlternatedOrigins)
                        {
                            // Validate PlainTextOriginPosition
                            if (pos?.From < 0 || pos?.Length < 0)
                            {
                                errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidAlternatedOrigin"), col.Name));
                            }
                        }

                    }
                    else if (config.Format == PlainTextFormat.Delimited)
                    {
                        // Validate PlainTextOriginPosition for Origin and AlternatedOrigins

                        if (map.Origin?.Index < 0)
                        {
                            errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidOrigin"), col.Name));
                        }

                        foreach (var pos in map.AlternatedOrigins)
                        {
                            // Validate PlainTextOriginPosition
                            if (pos?.Index < 0)
                            {
                                errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.InvalidAlternatedOrigin"), col.Name));
                            }
                        }
                    }
                    // Unsupported... ignore
                }
                else if (col.KeyPosition > 0 || (col.Validation?.Mandatory ?? false))
                {
                    errors.AppendLine(string.Format(L("Data.Capture.ImportConfiguration.Val.MissingRequiredMapping"), col.Name));
                }
            }
        }

    }
}
