/*
 * Exposes HTTP GET operations that each run one external search (three Ecuador packs, two
 * Argentina packs and a follow-up detail lookup) and wrap the result in an output object with an
 * optional message. Every operation follows the same path. It checks the required arguments,
 * starts an overall stopwatch and builds a ServiceUsage record. It then reads the endpoint from
 * application settings, creates a per-call search service, attaches three timing handlers that add
 * into the usage record, awaits the search and detaches the handlers. Selected StatusCodeException
 * codes come back as a normal output carrying the exception message and no data, while other
 * failures are logged and surfaced as a UserFriendlyException. Once past the argument and tenant
 * checks, the finally block stamps the overall duration and registers the usage record on every
 * path.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Validation;
using Abp.UI;
using Castle.Core.Internal;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.SettingsModels;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;


namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
	{
		#region IBDRE - Ecuador - PROJUD
		/// <summary>
		/// Validates identificacion, then queries the PROJUD search service. On success it returns
		/// data with a null Message. If the service yields null, it returns a localized error
		/// message, and if the gateway reports 400, 404, 502 or 503, it returns the exception
		/// message.
		/// </summary>
		[HttpGet]
		public async Task<PackEcuadorPROJUDOutput> GetPackEcuadorPROJUD(string identificacion)
		{
			// Blank or whitespace-only input is rejected here, before the stopwatch and usage
			// record exist, so such calls are never registered as usage.
			if (string.IsNullOrWhiteSpace(identificacion))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
			}

			var overall = new Stopwatch();
			overall.Start();
			// This sits outside the try, so a failure here also skips the finally block and no
			// usage is recorded.
			var tenantId = GetCurrentTenantIdOrCrash();

			// StatusCode starts at 200 and only the catch blocks overwrite it, so a call that
			// returns normally is registered as 200, even when its search yields null.
			var usage = new ServiceUsage
			{
				Kind = LdiServiceKind.PackEcuadorPROJUD,
				Caller = $"{GetType().Name}.GetPackEcuadorPROJUD",
				UserId = AbpSession.UserId,
				TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetPackEcuadorPROJUD",
			};

			// Each handler closes over usage and adds to a nullable total, treating null as zero,
			// so repeated events accumulate: gateway events of 120 ms and then 80 ms take
			// GatewayDuration from null to 120 to 200.
			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
			{
				// The endpoint is read from the application setting and takes no user name or
				// password.
				var searchEngineSettings = new ExternalServiceEndpoint() {
					BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackEcuadorPROJUDSearch.Endpoint),
				};
				// A new service instance is created for each call, so the handlers attached below
				// only receive events raised during this request.
				var packEcuadorPROJUDSearchService = new PackEcuadorPROJUDSearchService(Logger, LocalizationManager, searchEngineSettings);
				packEcuadorPROJUDSearchService.PreparationDuration += preparationDuration;
				packEcuadorPROJUDSearchService.GatewayDuration += gatewayDuration;
				packEcuadorPROJUDSearchService.ProcessDuration += processDuration;

				var output = new PackEcuadorPROJUDOutput
				{
					PackEcuadorPROJUD = await packEcuadorPROJUDSearchService.GetPackEcuadorPROJUDAsync(identificacion),
					Message = null
				};
				// A null result without an exception is not treated as a failure status: the
				// caller gets an output whose data is null and whose Message holds the localized
				// unexpected-error text.
				if (output.PackEcuadorPROJUD == null)
				{
					output.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
				}

				// Handlers are detached in reverse order of attachment, and only on this success
				// path; the catch paths return or throw without reaching these lines.
				packEcuadorPROJUDSearchService.ProcessDuration -= processDuration;
				packEcuadorPROJUDSearchService.GatewayDuration -= gatewayDuration;
				packEcuadorPROJUDSearchService.PreparationDuration -= preparationDuration;

				return output;
			}
			catch (StatusCodeException e)
			{
				// The exception's own code replaces 200 before any branch, so the registered
				// status reflects the gateway response even when the error is turned into a normal
				// output.
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetPackEcuadorPROJUD)} failed with StatusCodeException.", e);
				// Only these four codes become a regular output. Any other code, for example 401
				// or 500, is rethrown as a generic user-facing error. The registered status keeps
				// that code rather than 500, because the next catch clause does not see exceptions
				// thrown from this one.
				if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
				{
					var packEcuadorPROJUDOutput = new PackEcuadorPROJUDOutput();
					packEcuadorPROJUDOutput.Message = new string[] { e.Message };
					packEcuadorPROJUDOutput.PackEcuadorPROJUD = null;
					return packEcuadorPROJUDOutput;
				}
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			catch (Exception e)
			{
				// Any exception that is not a StatusCodeException, including a failed setting
				// lookup or a failure inside the search, is recorded as 500.
				usage.StatusCode = 500;
				Logger.Error($"{nameof(GetPackEcuadorPROJUD)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			finally
			{
				// This runs after both return and throw, so OverallDuration spans the tenant
				// lookup through error handling; it is read before registration, which keeps the
				// registration time out of the figure.
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				// Awaited inside finally, so if registration itself throws, that exception
				// replaces the method's result or the exception already in flight.
				await RegisterServiceUsageAsync(usage);
			}
		}
		#endregion IBDRE - Ecuador - PROJUD

		#region IBDRE - Ecuador - ANTPEN
		/// <summary>
		/// Same flow as the PROJUD operation, but using the ANTPEN endpoint setting and search
		/// service, with the same identificacion check and the same four status codes mapped to a
		/// regular output.
		/// </summary>
		[HttpGet]
		public async Task<PackEcuadorANTPENOutput> GetPackEcuadorANTPEN(string identificacion)
		{
			if (string.IsNullOrWhiteSpace(identificacion))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
			}

			var overall = new Stopwatch();
			overall.Start();
			// As above, this runs before the try, so a tenant failure leaves no usage record.
			var tenantId = GetCurrentTenantIdOrCrash();

			var usage = new ServiceUsage
			{
				Kind = LdiServiceKind.PackEcuadorANTPEN,
				Caller = $"{GetType().Name}.GetPackEcuadorANTPEN",
				UserId = AbpSession.UserId,
				TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetPackEcuadorANTPEN",
			};

			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
			{
				var searchEngineSettings = new ExternalServiceEndpoint()
				{
					BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackEcuadorANTPENSearch.Endpoint),
				};
				// This service receives the shared Logger and LocalizationManager plus an endpoint
				// holding only the BaseUri read above.
				var packEcuadorANTPENSearchService = new PackEcuadorANTPENSearchService(Logger, LocalizationManager, searchEngineSettings);
				packEcuadorANTPENSearchService.PreparationDuration += preparationDuration;
				packEcuadorANTPENSearchService.GatewayDuration += gatewayDuration;
				packEcuadorANTPENSearchService.ProcessDuration += processDuration;

				var output = new PackEcuadorANTPENOutput
				{
					PackEcuadorANTPEN = await packEcuadorANTPENSearchService.GetPackEcuadorANTPENAsync(identificacion),
					Message = null
				};
				// A null search result is reported through Message while the recorded status stays
				// 200.
				if (output.PackEcuadorANTPEN == null)
				{
					output.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
				}

				packEcuadorANTPENSearchService.ProcessDuration -= processDuration;
				packEcuadorANTPENSearchService.GatewayDuration -= gatewayDuration;
				packEcuadorANTPENSearchService.PreparationDuration -= preparationDuration;

				return output;
			}
			catch (StatusCodeException e)
			{
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetPackEcuadorANTPEN)} failed with StatusCodeException.", e);
				// With a 404, for example, the caller receives an output whose PackEcuadorANTPEN
				// is null and whose Message holds the exception text, and usage is registered with
				// status 404.
				if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
				{
					var packEcuadorANTPENOutput = new PackEcuadorANTPENOutput();
					packEcuadorANTPENOutput.Message = new string[] { e.Message };
					packEcuadorANTPENOutput.PackEcuadorANTPEN = null;
					return packEcuadorANTPENOutput;
				}
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			catch (Exception e)
			{
				usage.StatusCode = 500;
				Logger.Error($"{nameof(GetPackEcuadorANTPEN)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			finally
			{
				// Registration happens here for the success, mapped-status and rethrow paths
				// alike.
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				await RegisterServiceUsageAsync(usage);
			}
		}
		#endregion IBDRE - Ecuador - ANTPEN

		#region IBDRE - Ecuador - GAFI
		/// <summary>
		/// Takes no arguments, so there is no validation step and the search is called without an
		/// identifier. The timing, null-result and status handling match the other pack operations.
		/// </summary>
		[HttpGet]
		public async Task<PackEcuadorGAFIOutput> GetPackEcuadorGAFI()
		{
			var overall = new Stopwatch();
			overall.Start();
			// With no argument check before it, this is the first step that can abort the call
			// without registering usage.
			var tenantId = GetCurrentTenantIdOrCrash();

			var usage = new ServiceUsage
			{
				Kind = LdiServiceKind.PackEcuadorGAFI,
				Caller = $"{GetType().Name}.GetPackEcuadorGAFI",
				UserId = AbpSession.UserId,
				TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetPackEcuadorGAFI",
			};

			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
			{
				var searchEngineSettings = new ExternalServiceEndpoint()
				{
					BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackEcuadorGAFISearch.Endpoint)
				};
				// The service is built only after the endpoint lookup succeeds; a failed lookup
				// goes to the general catch and is recorded as 500.
				var packEcuadorGAFISearchService = new PackEcuadorGAFISearchService(Logger, LocalizationManager, searchEngineSettings);
				packEcuadorGAFISearchService.PreparationDuration += preparationDuration;
				packEcuadorGAFISearchService.GatewayDuration += gatewayDuration;
				packEcuadorGAFISearchService.ProcessDuration += processDuration;

				var output = new PackEcuadorGAFIOutput
				{
					PackEcuadorGAFI = await packEcuadorGAFISearchService.GetPackEcuadorGAFIAsync(),
					Message = null
				};
				// The GAFI search has no input to blame, so a null result yields the same
				// unexpected-error message as the identifier-based packs.
				if (output.PackEcuadorGAFI == null)
				{
					output.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
				}

				packEcuadorGAFISearchService.ProcessDuration -= processDuration;
				packEcuadorGAFISearchService.GatewayDuration -= gatewayDuration;
				packEcuadorGAFISearchService.PreparationDuration -= preparationDuration;

				return output;
			}
			catch (StatusCodeException e)
			{
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetPackEcuadorGAFI)} failed with StatusCodeException.", e);
				// The same four codes as the other packs are mapped to a regular output carrying
				// the exception message.
				if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
				{
					var packEcuadorGAFIOutput = new PackEcuadorGAFIOutput();
					packEcuadorGAFIOutput.Message = new string[] { e.Message };
					packEcuadorGAFIOutput.PackEcuadorGAFI = null;
					return packEcuadorGAFIOutput;
				}
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			catch (Exception e)
			{
				usage.StatusCode = 500;
				Logger.Error($"{nameof(GetPackEcuadorGAFI)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			finally
			{
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				await RegisterServiceUsageAsync(usage);
			}
		}
        #endregion IBDRE - Ecuador - GAFI

        #region IBDRE - Argentina - Sujetos Obligados
		/// <summary>
		/// Same flow as the Ecuador operations, against the Argentina SO endpoint setting and
		/// search service, taking a single identificacion.
		/// </summary>
		[HttpGet]
		public async Task<PackArgentinaSOOutput> GetPackArgentinaSO(string identificacion)
		{
			if (string.IsNullOrWhiteSpace(identificacion))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
			}

			var overall = new Stopwatch();
			overall.Start();
			var tenantId = GetCurrentTenantIdOrCrash();

			var usage = new ServiceUsage
			{
				Kind = LdiServiceKind.PackArgentinaSO,
				Caller = $"{GetType().Name}.GetPackArgentinaSO",
				UserId = AbpSession.UserId,
				TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetPackArgentinaSO",
			};

			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
			{
				var searchEngineSettings = new ExternalServiceEndpoint()
				{
					BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackArgentinaSOSearch.Endpoint)
				};
				// A fresh instance per call means the handler subscriptions below never mix
				// timings from concurrent requests.
				var packArgentinaSOSearchService = new PackArgentinaSOSearchService(Logger, LocalizationManager, searchEngineSettings);
				packArgentinaSOSearchService.PreparationDuration += preparationDuration;
				packArgentinaSOSearchService.GatewayDuration += gatewayDuration;
				packArgentinaSOSearchService.ProcessDuration += processDuration;

				var output = new PackArgentinaSOOutput
				{
					PackArgentinaSO = await packArgentinaSOSearchService.GetPackArgentinaSOAsync(identificacion),
					Message = null
				};
				// Null data with no exception gives a 200 usage record plus the localized
				// unexpected-error message.
				if (output.PackArgentinaSO == null)
				{
					output.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
				}

				packArgentinaSOSearchService.ProcessDuration -= processDuration;
				packArgentinaSOSearchService.GatewayDuration -= gatewayDuration;
				packArgentinaSOSearchService.PreparationDuration -= preparationDuration;

				return output;
			}
			catch (StatusCodeException e)
			{
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetPackArgentinaSO)} failed with StatusCodeException.", e);
				// A 400, 404, 502 or 503 is returned as an output with null PackArgentinaSO; any
				// other code is rethrown.
				if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
				{
					var packArgentinaSOOutput = new PackArgentinaSOOutput();
					packArgentinaSOOutput.Message = new string[] { e.Message };
					packArgentinaSOOutput.PackArgentinaSO = null;
					return packArgentinaSOOutput;
				}
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			catch (Exception e)
			{
				usage.StatusCode = 500;
				Logger.Error($"{nameof(GetPackArgentinaSO)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			finally
			{
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				await RegisterServiceUsageAsync(usage);
			}
		}
        #endregion IBDRE - Argentina - Sujetos Obligados

        #region IBDRE - Argentina - Documentos Cuestionados
		/// <summary>
		/// Requires three arguments, all passed unchanged to the search service, and each must be
		/// non-blank.
		/// </summary>
		[HttpGet]
		public async Task<PackArgentinaDCOutput> GetPackArgentinaDC(string tipo_documento, string identificacion, string sexo)
		{
			// The checks run in the order tipo_documento, identificacion, sexo, so when several
			// are blank only the first is named. For example, blank tipo_documento and sexo report
			// tipo_documento.
			if (string.IsNullOrWhiteSpace(tipo_documento))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": tipo_documento");
			}
			if (string.IsNullOrWhiteSpace(identificacion))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
			}
			if (string.IsNullOrWhiteSpace(sexo))
			{
				throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": sexo");
			}

			// The stopwatch starts only after all three checks pass, so rejected calls add no
			// timing or usage.
			var overall = new Stopwatch();
			overall.Start();
			var tenantId = GetCurrentTenantIdOrCrash();

			var usage = new ServiceUsage
			{
				Kind = LdiServiceKind.PackArgentinaDC,
				Caller = $"{GetType().Name}.GetPackArgentinaDC",
				UserId = AbpSession.UserId,
				TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetPackArgentinaDC",
			};

			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
			{
				var searchEngineSettings = new ExternalServiceEndpoint()
				{
					BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackArgentinaDCSearch.Endpoint)
				};
				var packArgentinaDCSearchService = new PackArgentinaDCSearchService(Logger, LocalizationManager, searchEngineSettings);
				packArgentinaDCSearchService.PreparationDuration += preparationDuration;
				packArgentinaDCSearchService.GatewayDuration += gatewayDuration;
				packArgentinaDCSearchService.ProcessDuration += processDuration;

				// The arguments reach the search in the order tipo_documento, identificacion,
				// sexo.
				var output = new PackArgentinaDCOutput
				{
					PackArgentinaDC = await packArgentinaDCSearchService.GetPackArgentinaDCAsync(tipo_documento, identificacion, sexo),
					Message = null
				};
				if (output.PackArgentinaDC == null)
				{
					output.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
				}

				packArgentinaDCSearchService.ProcessDuration -= processDuration;
				packArgentinaDCSearchService.GatewayDuration -= gatewayDuration;
				packArgentinaDCSearchService.PreparationDuration -= preparationDuration;

				return output;
			}
			catch (StatusCodeException e)
			{
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetPackArgentinaDC)} failed with StatusCodeException.", e);
				// The same four codes become a regular output with PackArgentinaDC set to null.
				if (e.StatusCode == 400 || e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
				{
					var packArgentinaDCOutput = new PackArgentinaDCOutput();
					packArgentinaDCOutput.Message = new string[] { e.Message };
					packArgentinaDCOutput.PackArgentinaDC = null;
					return packArgentinaDCOutput;
				}
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			catch (Exception e)
			{
				usage.StatusCode = 500;
				Logger.Error($"{nameof(GetPackArgentinaDC)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
			}
			finally
			{
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				await RegisterServiceUsageAsync(usage);
			}
		}
		#endregion IBDRE - Argentina - Documentos Cuestionados

		#region IBDRE - More Info

		/// <summary>
		/// Follows the same timing and usage pattern, with three differences: its endpoint carries
		/// a user name and password, its settings pass an extra check before the service is built,
		/// and its error mapping differs from the pack operations.
		/// </summary>
		[HttpGet]
        public async Task<MoreInformationOutput> GetMoreInformation(string codigo, string fuente)
        {
            // The order of checks is codigo, then fuente; when both are blank only codigo is
            // reported.
            if (string.IsNullOrWhiteSpace(codigo))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": codigo");
            }
            if (string.IsNullOrWhiteSpace(fuente))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": fuente");
            }

			var overall = new Stopwatch();
			overall.Start();
			var tenantId = GetCurrentTenantIdOrCrash();

			var usage = new ServiceUsage
            {
                Kind = LdiServiceKind.MoreInformation,
                Caller = $"{GetType().Name}.GetMoreInformation",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
				StatusCode = 200,
				UserAgent = $"LdiModule {nameof(LdiEvaluationApplicationService)} (OnLine Search) GetMoreInformation",
			};

			StopwatchEventHandler preparationDuration = (sender, e) => { usage.PreparationDuration = (usage.PreparationDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler gatewayDuration = (sender, e) => { usage.GatewayDuration = (usage.GatewayDuration ?? 0) + e.ElapsedMilliseconds; };
			StopwatchEventHandler processDuration = (sender, e) => { usage.ProcessDuration = (usage.ProcessDuration ?? 0) + e.ElapsedMilliseconds; };

			try
            {
                // The settings are passed to EnsureMoreInformationSearchSettings before the
                // service is constructed or any handler attached, so an exception raised there
                // reaches the catch clauses below before any search is attempted.
                var searchEngineSettings = await GetMoreInformationSearchSettingsAsync();
                EnsureMoreInformationSearchSettings(searchEngineSettings);

                var moreInformationSearchService = new MoreInformationSearchService(Logger, LocalizationManager, searchEngineSettings);
				moreInformationSearchService.PreparationDuration += preparationDuration;
				moreInformationSearchService.GatewayDuration += gatewayDuration;
				moreInformationSearchService.ProcessDuration += processDuration;

				// A null MoreInformation result is returned as is, with Message left null, and no
				// error text is added.
				var output = new MoreInformationOutput
                {
                    MoreInformation = await moreInformationSearchService.GetMoreInformationAsync(codigo, fuente),
                    Message = null
                };

				moreInformationSearchService.ProcessDuration -= processDuration;
				moreInformationSearchService.GatewayDuration -= gatewayDuration;
				moreInformationSearchService.PreparationDuration -= preparationDuration;

				return output;
            }
            catch (StatusCodeException e)
            {
				usage.StatusCode = e.StatusCode;
				Logger.Error($"{nameof(GetMoreInformation)} failed with StatusCodeException.", e);
                // 400 is absent from this list, so a 400 response is rethrown here as a generic
                // user-facing error, while the pack operations return it as a regular output; only
                // 404, 502 and 503 produce an output with MoreInformation null.
                if (e.StatusCode == 404 || e.StatusCode == 502 || e.StatusCode == 503)
                {
                    // Message is assigned the exception text directly, not wrapped in a
                    // one-element array as the pack outputs are.
                    return new MoreInformationOutput
                    {
                        Message = e.Message,
                        MoreInformation = null
                    };
                }
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception e)
            {
				// Any exception other than StatusCodeException is recorded as 500, including one
				// raised by the settings check.
				usage.StatusCode = 500;
                Logger.Error($"{nameof(GetMoreInformation)} failed!", e);
				throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
			finally
			{
				overall.Stop();
				usage.OverallDuration = overall.ElapsedMilliseconds;
				await RegisterServiceUsageAsync(usage);
			}
		}

        /// <summary>
        /// Reads the endpoint, user name and password from application-level settings under fixed
        /// keys, awaiting each lookup in turn. It is the only endpoint in this class built with
        /// credentials.
        /// </summary>
        private async Task<ExternalServiceEndpoint> GetMoreInformationSearchSettingsAsync()
        {
            return new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.Endpoint"),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.UserName"),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.MI.Password")
            };
		}
		#endregion IBDRE - More Info

    }
}
