using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Settings;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// What Evaluate (piece 4) works with: the services it calls, the session's wishes, the
    /// unit of work's database context and its answer.
    /// </summary>
    public partial class LdiApiApplicationService
    {
        public LdiApiSearchSettingsService ElasticSeachSettingsService { get; set; }

        public LdiSearchConfigurationService SearchConfigurationService { get; set; }

        public LdiApiEvaluationService EvaluationService { get; set; }

        public LdiApiStatsService StatsService { get; set; }

        private LdiApiSearchSettingsService _elasticSeachSettings => ElasticSeachSettingsService;

        private LdiSearchConfigurationService _searchConfigurationService => SearchConfigurationService;

        private LdiApiEvaluationService _service => EvaluationService;

        private LdiApiStatsService _statsService => StatsService;

        private LdiApiSession CurrentSession => new LdiApiSession(HttpContextAccessor?.HttpContext);

        /// <summary>
        /// The database context of the current unit of work (the host's database, which holds every
        /// tenant's Ldi rows).
        /// </summary>
        private ComplianceDbContext HostDatabaseContext => UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

        private ObjectResult Ok(object value) => new OkObjectResult(value);
    }

    /// <summary>
    /// What the caller of the public API asks of the current request besides its body.
    /// </summary>
    public class LdiApiSession
    {
        public LdiApiSession(Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            // The header "ShowProcessingTime: true" (or the query ?showProcessingTime=true) asks for
            // the evaluation's processing time in the answer.
            var value = httpContext?.Request.Headers["ShowProcessingTime"].ToString();
            if (string.IsNullOrEmpty(value))
            {
                value = httpContext?.Request.Query["showProcessingTime"].ToString();
            }

            ShowProcessingTime = bool.TryParse(value, out var show) && show;
        }

        public bool ShowProcessingTime { get; }
    }
}
