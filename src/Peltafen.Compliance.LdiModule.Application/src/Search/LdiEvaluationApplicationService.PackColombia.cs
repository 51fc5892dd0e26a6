/*
 * Exposes six GET operations, each of which queries one external search service and wraps its
 * payload with an optional localized message. Every operation follows the same path: it checks or
 * defaults its inputs, starts an overall stopwatch, builds a ServiceUsage record, reads the
 * service's endpoint URI from application settings, creates a fresh search service and subscribes
 * three local handlers that add the service's reported phase timings into that record. An error
 * code or a missing result in the payload becomes a localized message. Four chosen gateway status
 * codes become a message-only result, and other failures are logged and rethrown as a generic
 * user-friendly error. A finally block stamps the total elapsed time and registers the usage
 * record on every exit from the try, so each call that gets past validation and the tenant lookup
 * leaves one usage entry.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Events.Bus;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.SettingsModels;


namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {


        /// <summary>
        /// Queries the AJ search service for one identity and returns its payload, with Message set
        /// only when the payload carries an error code or no identity; tipo_identificacion falls
        /// back to "cc".
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaAJOutput> GetPackColombiaAJ(string identificacion, string tipo_identificacion = "cc")
        {
            // A blank identificacion fails before the stopwatch starts and outside the try, so
            // rejected requests are neither timed nor registered as usage.
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            // The parameter default only applies when the argument is omitted; this also maps an
            // explicit empty or whitespace value, such as "  ", to "cc".
            if (string.IsNullOrWhiteSpace(tipo_identificacion))
            {
                tipo_identificacion = "cc";
            }

            //Save the service usage.
            var overall = new Stopwatch();
            // Started after validation, so OverallDuration leaves out the argument checks but
            // includes the tenant lookup, the settings read and the remote call.
            overall.Start();

            // This runs before the try block, so if it throws, the finally never runs and no usage
            // record is written for the call.
            var tenantId = GetCurrentTenantIdOrCrash();
            // StatusCode starts at 200 and only the catch blocks overwrite it. Caller is built
            // from the runtime type name, e.g.
            // "LdiEvaluationApplicationService.GetPackColombiaAJ", so a derived type would report
            // its own name.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.AJsearch,
                Caller = GetType().Name + ".GetPackColombiaAJ",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaAJ"
            };

            // Each handler adds to its bucket instead of replacing it, treating null as zero, so
            // repeated events sum: a 120 ms event then an 80 ms event leaves 200. The delegates
            // are held in variables because removing a handler with -= needs the same delegate
            // instance that was added.
            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            // Everything from the settings read onward is inside the try, so a failing settings
            // read, service construction or remote call is classified by the catches below and is
            // still timed and registered in finally.
            try
            {
                // Each pack has its own endpoint setting (Ldi.PC1..PC14.Endpoint), read per call.
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaAJSearch.Endpoint)
                };

                // A new service instance per call means the handlers attached below only ever
                // write into this request's usage object.
                var personSearchService = new PackColombiaAJSearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                // The handlers must be attached before the awaited lookup below, or phase events
                // raised during the call would be lost.
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                // Message starts null and stays null when the payload passes both checks below,
                // which is how a caller tells a usable result apart.
                PackColombiaAJOutput papersModified = new PackColombiaAJOutput()
                {
                    PackColombiaAJ = await personSearchService.GetPackColombiaAJAsync(identificacion, tipo_identificacion),
                    Message = null

                };

                // An error code takes precedence over the identity check, and the payload is still
                // returned next to the message. The code is placed between two localized
                // fragments, e.g. Codigo "E5" gives L("Ldi.RequestFailedCod_1") + "E5" +
                // L("Ldi.RequestFailedCod_2").
                if (papersModified.PackColombiaAJ.Codigo != null)
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedCod_1") + papersModified.PackColombiaAJ.Codigo + L("Ldi.RequestFailedCod_2") };

                }
                else if (papersModified.PackColombiaAJ.Identificacion == null || papersModified.PackColombiaAJ.Identificacion =="")
                {
                    // Reached when there is no error code but the payload names no identity, so
                    // the caller gets a generic unexpected-error message.
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }


                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                // Detached only after the result is built, by which point every phase event from
                // the lookup has been added to usage.
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;

            }
            catch (StatusCodeException ex)
            {
                // Recorded before deciding how to respond, so the usage entry keeps the upstream
                // status whether this branch returns or throws.
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaAJ failed with StatusCodeException.", ex);

                // These four statuses become a normal return whose Message is the exception text
                // and whose payload is null; usage is still registered with that status in
                // finally.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    PackColombiaAJOutput resultReturn = new PackColombiaAJOutput()
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaAJ = null

                    };

                    return resultReturn;
                }

                // Other statuses become a generic localized error. The general catch below does
                // not handle this throw, because one catch clause never catches exceptions thrown
                // by a sibling, so StatusCode keeps the upstream value instead of 500.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Any failure that is not a StatusCodeException is recorded as 500; its details go
                // only to the log and the caller sees the generic message.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaAJ failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Runs on the success return, the early return and both rethrows, so each call
                // that entered the try is timed and registered once.
                overall.Stop();
                // Whole milliseconds from the start after validation to this point, covering the
                // three reported phases plus the work between them.
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Same flow as the AJ lookup, but both identificacion and fecha_expedicion are required
        /// and no identity type is taken.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaCCROutput> GetPackColombiaCCR(string identificacion, string fecha_expedicion)
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }
            // Neither argument is defaulted; each has its own message naming the missing
            // parameter, and the first blank one found is reported.
            if (string.IsNullOrWhiteSpace(fecha_expedicion))
            {
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": fecha_expedicion");
            }

            //Save the service usage.
            var overall = new Stopwatch();
            // Like the other lookups, validation time is not part of the overall duration.
            overall.Start();

            var tenantId = GetCurrentTenantIdOrCrash();
            // Kind CCRsearch keeps these calls apart from the other lookups in the usage records.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.CCRsearch,
                Caller = GetType().Name + ".GetPackColombiaCCR",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaCCR"
            };

            // Same accumulating handlers as the AJ lookup, closing over this method's usage
            // object.
            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            try
            {
                // The endpoint is read from the application-level CCR setting on every call, so a
                // changed value applies to the next request without a restart.
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaCCRSearch.Endpoint)
                };

                // Fresh service per request, so the subscriptions below cannot outlive this call's
                // usage object.
                var personSearchService = new PackColombiaCCRSearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                // fecha_expedicion is forwarded as the raw string received; this method does not
                // parse or reformat it.
                PackColombiaCCROutput papersModified = new PackColombiaCCROutput()
                {
                    PackColombiaCCR = await personSearchService.GetPackColombiaCCRAsync(identificacion, fecha_expedicion),
                    Message = null,

                };

                // Same two-step classification as AJ: an error code first, then an empty or
                // missing identity.
                if (papersModified.PackColombiaCCR.Codigo != null)
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedCod_1") + papersModified.PackColombiaCCR.Codigo + L("Ldi.RequestFailedCod_2") };

                }
                else if (papersModified.PackColombiaCCR.Identificacion == null || papersModified.PackColombiaCCR.Identificacion == "")
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }

                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                // Detaching happens only on this success path, after every phase event from the
                // lookup has been counted.
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;

            }
            catch (StatusCodeException ex)
            {
                // The upstream status is kept in usage whichever branch follows.
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaCCR failed with StatusCodeException.", ex);

                // Only these four statuses turn into a message-only result with a null payload;
                // any other status falls through to the throw.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    PackColombiaCCROutput resultReturn = new PackColombiaCCROutput()
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaCCR = null

                    };

                    return resultReturn;
                }

                // Thrown from inside a catch clause, so the general catch below does not see it
                // and usage keeps the upstream status.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Non-status failures, including a failing settings read, are recorded as 500.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaCCR failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Registration is awaited inside finally, so the response waits until the usage
                // record has been written.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }


        /// <summary>
        /// Looks up by identificacion alone, which must not be blank; otherwise it follows the same
        /// flow as the CCR lookup.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaBDMEOutput> GetPackColombiaBDME(string identificacion)
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                // Fails before any timing or usage tracking starts.
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }


            //Save the service usage.
            var overall = new Stopwatch();
            overall.Start();

            var tenantId = GetCurrentTenantIdOrCrash();
            // Kind BDMEsearch tags the usage record for this lookup.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.BDMEsearch,
                Caller = GetType().Name + ".GetPackColombiaBDME",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaBDME"
            };

            // Accumulates preparation time so that repeated events add up rather than overwrite
            // each other.
            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            try
            {
                // Endpoint comes from the BDME application setting, read on every call.
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaBDMESearch.Endpoint)
                };
                
                // The service takes only the identificacion; it is passed through unchanged.
                var personSearchService = new PackColombiaBDMESearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                PackColombiaBDMEOutput papersModified = new PackColombiaBDMEOutput()
                {
                    PackColombiaBDME = await personSearchService.GetPackColombiaBDMEAsync(identificacion),
                    Message = null,

                };

                // Error code first, then a missing or empty identity; a payload that passes both
                // keeps Message null.
                if (papersModified.PackColombiaBDME.Codigo != null)
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedCod_1") + papersModified.PackColombiaBDME.Codigo + L("Ldi.RequestFailedCod_2") };

                }
                else if (papersModified.PackColombiaBDME.Identificacion == null || papersModified.PackColombiaBDME.Identificacion == "")
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }

                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;

            }
            catch (StatusCodeException ex)
            {
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaBDME failed with StatusCodeException.", ex);

                // The four listed statuses produce a returned result instead of an error.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    PackColombiaBDMEOutput resultReturn = new PackColombiaBDMEOutput()
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaBDME = null

                    };

                    return resultReturn;
                }


                // Other statuses surface as the generic localized error, with details only in the
                // log.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Anything else is recorded as 500 before being rethrown as the generic error.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaBDME failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Stops the clock whatever happened in the try, so OverallDuration is set before
                // the record is registered.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }


        /// <summary>
        /// Unlike the AJ, CCR and BDME lookups, this one rejects nothing: blank identificacion and
        /// fecha_expedicion go to the service as empty strings, and a blank tipo_identificacion
        /// becomes "cc".
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaRUAFOutput> GetPackColombiaRUAF(string identificacion, string fecha_expedicion, string tipo_identificacion = "cc")
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                // Null or whitespace becomes "", so the service never receives null; "  " is sent
                // as "".
                identificacion = "";
            }

            if (string.IsNullOrWhiteSpace(fecha_expedicion))
            {
                // Same normalization for the date: a missing value reaches the service as "".
                fecha_expedicion = "";
            }

            if (string.IsNullOrWhiteSpace(tipo_identificacion))
            {
                // Covers an explicit blank value, which the parameter default alone would not
                // replace.
                tipo_identificacion = "cc";
            }

            //Save the service usage.
            var overall = new Stopwatch();
            // This method has no throwing validation, so timing starts for every call.
            overall.Start();

            var tenantId = GetCurrentTenantIdOrCrash();
            // Kind RUAFsearch tags the usage record for this lookup.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.RUAFsearch,
                Caller = GetType().Name + ".GetPackColombiaRUAF",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaRUAF"
            };

            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            try
            {
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaRUAFSearch.Endpoint)
                };

                // The service receives all three normalized values in the order identificacion,
                // fecha_expedicion, tipo_identificacion.
                var personSearchService = new PackColombiaRUAFSearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                PackColombiaRUAFOutput papersModified = new PackColombiaRUAFOutput()
                {
                    PackColombiaRUAF = await personSearchService.GetPackColombiaRUAFAsync(identificacion, fecha_expedicion, tipo_identificacion),
                    Message = null

                };

               
                // Only a missing payload is flagged here; Codigo and Identificacion are not
                // inspected, so any non-null payload returns with Message null.
                if (papersModified.PackColombiaRUAF == null)
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }

                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                // Detached on the success path once the result is ready.
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;

            }
            catch (StatusCodeException ex)
            {
                // The upstream status is stored before the branch below decides the response.
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaRUAF failed with StatusCodeException.", ex);

                // Same four statuses as the other lookups become a message-only result, built
                // inline.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    return new PackColombiaRUAFOutput
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaRUAF = null
                    };
                }

                // Other statuses become the generic error, with usage keeping the upstream status.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Non-status failures are recorded as 500.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaRUAF failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // The usage record is registered for every call that entered the try.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Takes an identificacion and a rol that defaults to "comercializador"; like RUAF, it has
        /// no mandatory argument and rejects nothing.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaRUCOMOutput> GetPackColombiaRUCOM(string identificacion, string rol = "comercializador")
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                // A blank identificacion is passed on as "" instead of being rejected.
                identificacion = "";
            }

            if (string.IsNullOrWhiteSpace(rol))
            {
                // An explicit blank rol is replaced with the same value the parameter default
                // supplies.
                rol = "comercializador";
            }

            //Save the service usage.
            var overall = new Stopwatch();
            overall.Start();

            var tenantId = GetCurrentTenantIdOrCrash();
            // Kind RUCOMsearch tags the usage record for this lookup.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.RUCOMsearch,
                Caller = GetType().Name + ".GetPackColombiaRUCOM",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaRUCOM"
            };

            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            try
            {
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaRUCOMSearch.Endpoint)
                };

                // Fresh service per request with its endpoint read from the RUCOM setting.
                var personSearchService = new PackColombiaRUCOMSearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                PackColombiaRUCOMOutput papersModified = new PackColombiaRUCOMOutput()
                {


                    PackColombiaRUCOM = await personSearchService.GetPackColombiaRUCOMAsync(identificacion, rol),
                    Message = null

                };

                // A payload with a Codigo (the gateway's error code) gets the error-code message; no
                // payload gets the unexpected-error message.
                if (papersModified.PackColombiaRUCOM?.Codigo != null)
                {

                    // Reached only with a non-null payload, because the null-conditional check
                    // above yields null for a missing payload and skips this branch.
                    papersModified.Message = new string[] { L("Ldi.RequestFailedCod_1") + papersModified.PackColombiaRUCOM.Codigo + L("Ldi.RequestFailedCod_2") };

                }
                else if (papersModified.PackColombiaRUCOM == null)
                {
                    // A non-null payload without an error code returns with Message null; unlike
                    // AJ, CCR, BDME and DEF, Identificacion is not checked here.
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }

                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                // Handlers are removed after the result is built.
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;
            }
            catch (StatusCodeException ex)
            {
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaRUCOM failed with StatusCodeException.", ex);

                // Same four statuses give a message-only result with a null payload.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    PackColombiaRUCOMOutput resultReturn = new PackColombiaRUCOMOutput()
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaRUCOM = null

                    };

                    return resultReturn;

                }

                // Other statuses become the generic error while usage keeps the upstream status.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Non-status failures are recorded as 500 and rethrown as the generic error.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaRUCOM failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Total time and registration happen here for every exit from the try.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }

        /// <summary>
        /// Same shape as the BDME lookup: a required identificacion and a one-argument service
        /// call.
        /// </summary>
        [HttpGet]
        public async Task<PackColombiaDEFOutput> GetPackColombiaDEF(string identificacion)
        {
            if (string.IsNullOrWhiteSpace(identificacion))
            {
                // Rejected before timing starts, so no usage record is written.
                throw new UserFriendlyException(L("Ldi.ArgumentNullOrEmpty") + ": identificacion");
            }

            //Save the service usage.
            var overall = new Stopwatch();
            overall.Start();

            var tenantId = GetCurrentTenantIdOrCrash();
            // Kind DEFsearch tags the usage record for this lookup.
            var usage = new ServiceUsage()
            {
                Kind = LdiServiceKind.DEFsearch,
                Caller = GetType().Name + ".GetPackColombiaDEF",
                UserId = AbpSession.UserId,
                TenantId = tenantId,
                StatusCode = 200,
                UserAgent = $"LdiModule LdiEvaluationApplicationService (OnLine Search) GetPackColombiaDEF"
            };

            // Same accumulating handler as the other lookups, summing repeated preparation events.
            StopwatchEventHandler PreparationDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.PreparationDuration = (usage.PreparationDuration == null ? 0 : usage.PreparationDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler GatewayDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.GatewayDuration = (usage.GatewayDuration == null ? 0 : usage.GatewayDuration.Value) + e.ElapsedMilliseconds;
            };

            StopwatchEventHandler ProcessDuration = delegate (object sender, StopwatchEventArgs e)
            {
                usage.ProcessDuration = (usage.ProcessDuration == null ? 0 : usage.ProcessDuration.Value) + e.ElapsedMilliseconds;
            };


            try
            {
                // Endpoint read from the DEF application setting on every call.
                var endpoint2 = new ExternalServiceEndpoint
                {
                   BaseUri = await SettingManager.GetSettingValueForApplicationAsync(LdiSettingsNames.PackColombiaDEFSearch.Endpoint)
                };

                // Its handlers are attached right after construction, before the lookup runs.
                var personSearchService = new PackColombiaDEFSearchService(Logger, LocalizationManager, endpoint2);

                //Subscribe to watch partially durations
                personSearchService.PreparationDuration += PreparationDuration;
                personSearchService.GatewayDuration += GatewayDuration;
                personSearchService.ProcessDuration += ProcessDuration;

                PackColombiaDEFOutput papersModified = new PackColombiaDEFOutput()
                {


                    PackColombiaDEF = await personSearchService.GetPackColombiaDEFAsync(identificacion),
                    Message = null

                };

                // Error code first, then a missing or empty identity, exactly as in the AJ, CCR
                // and BDME lookups.
                if (papersModified.PackColombiaDEF.Codigo != null)
                {
                   papersModified.Message = new string[] { L("Ldi.RequestFailedCod_1") + papersModified.PackColombiaDEF.Codigo + L("Ldi.RequestFailedCod_2") };

                }
                else if (papersModified.PackColombiaDEF.Identificacion == null || papersModified.PackColombiaDEF.Identificacion == "")
                {
                    papersModified.Message = new string[] { L("Ldi.RequestFailedUnespectedError") };
                }

                //Unsubscribe to stop watch
                personSearchService.ProcessDuration -= ProcessDuration;
                // Detached once all phase events from the lookup have been counted.
                personSearchService.GatewayDuration -= GatewayDuration;
                personSearchService.PreparationDuration -= PreparationDuration;

                //Return the results.
                return papersModified;
            }
            catch (StatusCodeException ex)
            {
                // The upstream status is recorded before deciding between return and rethrow.
                usage.StatusCode = ex.StatusCode;
                Logger.Error("GetPackColombiaDEF failed with StatusCodeException.", ex);

                // The four listed statuses become a returned result carrying the exception text.
                if (ex.StatusCode == 400 || ex.StatusCode == 404 || ex.StatusCode == 502 || ex.StatusCode == 503)
                {
                    PackColombiaDEFOutput resultReturn = new PackColombiaDEFOutput()
                    {
                        Message = new string[] { ex.Message },
                        PackColombiaDEF = null

                    };

                    return resultReturn;
                }

                // Escapes to the caller without passing through the general catch below.
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            catch (Exception ex)
            {
                // Any other failure is recorded as 500.
                usage.StatusCode = 500;
                Logger.Error("GetPackColombiaDEF failed!", ex);
                throw new UserFriendlyException(L("Ldi.RequestFailedSeeLog"));
            }
            finally
            {
                // Closes the timing and registers the usage record, as in every lookup of this
                // service.
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;

                //Register service usage.
                await RegisterServiceUsageAsync(usage);
            }
        }

    }
}
