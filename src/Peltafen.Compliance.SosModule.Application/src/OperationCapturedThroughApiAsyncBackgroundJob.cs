/*
 * Runs the business-rule pass for one operation captured through the API, as a tenant-side
 * background job. ExecuteAsync first copies the job arguments into instance fields: tenant,
 * execution, user, business and the id of a process-control row. It then loads that row and runs
 * the stage-0 business rules in one database transaction. When the tenant's capture configuration
 * lists enabled alert configurations, it runs alert generation for each of them. Alert generation
 * reports back through two callbacks: one sets the operation's BusinessRules1 flag and deletes the
 * control row, and the other collects workflow-start failures for a downloadable text report. Each
 * ending branch records the final state through StatusService and notifies the configured user
 * when one exists.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.BackgroundJobs;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Abp.EntityFrameworkCore.Uow;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.SosModule;

/// <summary>
/// SOS - Operation Captured Through API background job.
/// </summary>
[MultiTenancySide(MultiTenancySides.Tenant)]
public class OperationCapturedThroughApiAsyncBackgroundJob: AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
{
	#region Constants

	/// <summary>
	/// TaskName arg.
	/// </summary>
	public const string TaskName = "Sos.OperationCapturedThroughApi";

	/// <summary>
	/// BusinessRulesIdentifier arg.
	/// </summary>
	public const string BusinessRulesIdentifier = TaskName + ":0";

	/// <summary>
	/// _businessArg name.
	/// </summary>
	public const string BusinessArgName = "SosBusiness";

	/// <summary>
	/// _businessRulesProcessControlIdArg name.
	/// </summary>
	public const string BusinessRulesProcessControlIdArgName = "BusinessRulesProcessControlId";

	#endregion

	#region Dependencies

	private readonly ISettingManager _settingManager;
	private readonly IObjectMapper _objectMapper;
	private readonly IBinaryObjectManager _binaryObjectManager;

	#endregion

	#region Fields

	/// <summary>
	/// Id of the control row to process, taken from the argument named by
	/// BusinessRulesProcessControlIdArgName; it is non-blank once ProcessArgumentsAync succeeds.
	/// </summary>
	private string _businessRulesProcessControlId;
	/// <summary>
	/// Business parsed from the SosBusiness argument; it selects both the capture configuration
	/// queried for alerts and the operation table updated by the completion callback.
	/// </summary>
	private SosBusinesses _business;
	/// <summary>
	/// Stays null unless the tenant setting Sos.Automation.Notification.User.Id has a value; while
	/// null, no branch of ExecuteAsync sends a notification and no error report is written.
	/// </summary>
	private UserIdentifier _userToNotifyFailures;
	/// <summary>
	/// Created only when alert generation runs, filled by the StartWorkflowFailed callback, and
	/// read after the business logic to decide whether an error report is produced; a ConcurrentBag
	/// accepts Add calls from several threads at once.
	/// </summary>
	private ConcurrentBag<string> _startWorkflowFailedMessages;

	#endregion

	#region Constructor

	/// <summary>
	/// Constructor.
	/// </summary>
	public OperationCapturedThroughApiAsyncBackgroundJob(ISettingManager settingManager
		, IObjectMapper objectMapper
		, IBinaryObjectManager binaryObjectManager)
	{
		// Set localization source name
		LocalizationSourceName = "Sos";

		_settingManager = settingManager;
		_objectMapper = objectMapper;
		_binaryObjectManager = binaryObjectManager;
	}

	#endregion

	#region Background Job

	/// <summary>
	/// Executes the asynchronously of the job.
	/// </summary>
	/// <param name="args">The arguments.</param>
	public override async Task ExecuteAsync(JobArgs args)
	{
		if (args == null)
		{
			throw new ArgumentNullException(nameof(args));
		}

		// Timed across the whole run, failing runs included, so the finally block can log the
		// total duration.
		var sw = System.Diagnostics.Stopwatch.StartNew();

		try
		{
			// Must run first: it fills the tenant, execution, user and business fields that every
			// later step reads, and its ArgumentExceptions land in the ArgumentException branch
			// below.
			await ProcessArgumentsAync(args);

			await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

			// A missing control row yields null, which ExecuteBusinessLogicProcess treats as
			// nothing to do, so the job still ends as Completed.
			ExecuteBusinessLogicProcess(GetBusinessRulesProcessControlRecord(_businessRulesProcessControlId));

            // The null check covers runs where no alert configuration applied and the bag was
            // never created; workflow-start failures do not fail the job, a report is sent and the
            // state is still set to Completed.
            if (_startWorkflowFailedMessages != null && !_startWorkflowFailedMessages.IsEmpty)
            {
                await GenerateErrorReportFileAndSendNotificationAsync("SosOperationCapturedThroughApi.Msg.StartWorkflowFailed",_startWorkflowFailedMessages);
            }

            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Completed);
        }
		catch (PeltafenComplianceException wsex)
		{
			TaskLogger($"{TaskName} failed with {nameof(PeltafenComplianceException)}", wsex);

			await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);

			if (_userToNotifyFailures != null)
			{
				// Here the exception's own message goes to the user, while the other branches send
				// localized text.
				await DispatchNotificationAsync(_tenant,
					new WorkerNotificationData
					{
						NotificationName = "Notification.BackgroundJob",
						Message = wsex.Message,
						TenantId = _tenantId,
						UserIds = new[] { _userToNotifyFailures.UserId },
						Severity = NotificationSeverity.Error
					});
			}
		}
		catch (OperationCanceledException opex)
		{
			// Cancellation is logged as a warning and recorded as Cancelled rather than Failed.
			TaskLogger($"{TaskName} cancelled as user requested", LogSeverity.Warn);

			await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

			if (_userToNotifyFailures != null)
			{
				// Joins the task's friendly name and the shared Globals cancellation text,
				// separated by a colon.
				var msg = $"{L("SosOperationCapturedThroughApi.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}";

				await DispatchNotificationAsync(_tenant,
					new WorkerNotificationData
					{
						NotificationName = "Notification.BackgroundJob",
						Message = msg,
						TenantId = _tenantId,
						UserIds = new[] { _userToNotifyFailures.UserId },
						Severity = NotificationSeverity.Warn
					});
			}
		}
		catch (ArgumentException argex)
		{
			TaskLogger($"{TaskName} failed with {nameof(ArgumentException)}", argex);

			// Recording the end state is wrapped so a failure here cannot stop the user
			// notification below; the PeltafenComplianceException and cancellation branches do not
			// protect this call.
			try
			{
				await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, argex.Message);
			}
			catch (Exception ex2)
			{
				TaskLogger($"{TaskName} failed to register state", ex2);
			}

			if (_userToNotifyFailures != null)
			{
				// The argument detail is not sent; the user gets generic Globals text while the
				// detail stays in the log and in the execution state.
				var msg = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");

				await DispatchNotificationAsync(_tenant,
					new WorkerNotificationData
					{
						NotificationName = "Notification.BackgroundJob",
						Message = msg,
						TenantId = _tenantId,
						UserIds = new[] { _userToNotifyFailures.UserId },
						Severity = NotificationSeverity.Error
					});
			}
		}
		catch (Exception ex)
		{
			// Catch-all for anything else, such as database, alert generation or report failures;
			// the user notification here uses Fatal severity.
			TaskLogger($"{TaskName} failed", ex);

			try
			{
				await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
			}
			catch (Exception ex2)
			{
				TaskLogger($"{TaskName} failed to register state", ex2);
			}

			if (_userToNotifyFailures != null)
			{
				await DispatchNotificationAsync(_tenant,
					new WorkerNotificationData
					{
						NotificationName = "Notification.BackgroundJob",
						Message = L("SosOperationCapturedThroughApi.Msg.Failed"),
						TenantId = _tenantId,
						UserIds = new[] { _userToNotifyFailures.UserId },
						Severity = NotificationSeverity.Fatal
					});
			}
		}
		finally
		{
			sw.Stop();

			// Parts are printed without padding, e.g. 1 minute 5 seconds 42 ms gives 0.0:1:5.42.
			TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}");
		}
	}

	/// <summary>
	/// Runs the two rule stages for one control row: stage 0 whenever the row exists, stage 1 only
	/// when at least one alert configuration applies; any exception is logged and rethrown to
	/// ExecuteAsync.
	/// </summary>
	private void ExecuteBusinessLogicProcess(SosCaptureBusinessRulesProcessControl brpc)
	{
		TaskLogger("ExecuteBusinessLogicProcess - START");

		try
		{
            if (brpc == null)
            {
                return;
            }

            // Configurations.
            var configs = LoadAlertConfigurations();

            // Configuration ids go to stage 0 as a JSON array, e.g. configs with Ids 3 and 7 give
            // [3,7]; the last argument of the call below tells stage 0 whether any alerts exist.
            var sosConfigIdsJson = configs.Select(x => x.Id)
                                          .ToArray()
                                          .SerializeToJson();

            // BusinessProcess0
            var process = SosOperacionBusinessProcess0Factory.Resolve(_business, _tenantId, _userIdentifier.UserId, _executionId);

            try
            {
                using (var dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                {
                    try
                    {
                        dbapi.OpenConnection();

                        var sw1 = System.Diagnostics.Stopwatch.StartNew();

                        try
                        {
                            // Stage 0 runs in its own transaction; on any exception it is rolled
                            // back and rethrown, so stage 1 never starts after a failed stage 0.
                            dbapi.BeginTransaction();

                            process.ExecuteBusinessRulesForNewOperation(dbapi, brpc, sosConfigIdsJson, configs.Count > 0);

                            dbapi.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            dbapi.RollbackTransaction();

                            TaskLogger($"BusinessProcess0 failed for op: {brpc.OperationId}", ex);

                            throw;
                        }
                        finally
                        {
                            sw1.Stop();

                            // Logged at warning level on every run, success or failure, so the
                            // timing is always visible.
                            TaskLogger($"[PERF] BusinessProc0 for op: {brpc.OperationId} took: {sw1.ElapsedMilliseconds} ms", LogSeverity.Warn);                           
                        }
                    }
                    finally
                    {
                        // This connection is closed before stage 1, which opens a new SqlServerApi
                        // on a fresh connection.
                        dbapi.CloseConnection();
                    }
                }
            }
            finally
            {
                IocManager.Instance.Release(process);
            }

            // BusinessProcess1
            if (configs.Count > 0)
            {
                // A new bag for each run of stage 1, read later by ExecuteAsync.
                _startWorkflowFailedMessages = new ConcurrentBag<string>();

                // Constructor values are passed as an anonymous object whose property names must
                // match the service's constructor parameters; the instance is released in the
                // finally below.
                var alertGenerationService = IocManager.Instance.Resolve<AlertGenerationService>(new { tenantId = _tenantId, userId = _userIdentifier.UserId, executionId = _executionId });

                try
                {
                    using (var dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                    {
                        // Ambient unit of work with the tenant set to this job's tenant, around
                        // all alert generation work.
                        using (UnitOfWorkManager.Begin())
                        {
                            using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                            {
                                // The completion callback captures this dbapi, so its UPDATE and
                                // DELETE run on the connection opened below.
                                alertGenerationService.Notifications.AlertGenerationProcessCompleted = () =>
                                {
                                    RemoveProcessControlRecordAndSetOperationBusinessRules1(dbapi, _business.GetOperationEntityType(), brpc);
                                };

                                // Each failed workflow start adds one localized line built from
                                // the alert number, configuration name and validation message;
                                // these become the numbered lines of the error report.
                                alertGenerationService.Notifications.StartWorkflowFailed = (config, alert, valex) =>
                                {
                                    _startWorkflowFailedMessages.Add(L("CaptureBackgroundJob.Msg.StartWorkflowFailed", alert.AlertNo, config.Name, valex.Message));
                                };
            
                                try
                                {
                                    dbapi.OpenConnection();

                                    var sw1 = System.Diagnostics.Stopwatch.StartNew();

                                    try
                                    {
                                        // Configs arrive in ascending Id order from
                                        // LoadAlertConfigurations; the first exception stops the
                                        // loop, so later configurations are not processed in this
                                        // run.
                                        for (var i = 0; i < configs.Count; i++)
                                        {
                                            // Every call receives the same person, company and
                                            // branch ids from the control row, with the nullable
                                            // ids passed as read.
                                            alertGenerationService.ExecuteAlertGenerationProcess(dbapi, configs[i], brpc.PersonId, brpc.EmpresaPersonaId, brpc.SucursalPersonaId
                                                                                               , brpc.EmpresaOperacionId, brpc.SucursalOperacionId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        TaskLogger($"BusinessProcess1 failed for op: {brpc.OperationId}", ex);

                                        throw;
                                    }
                                    finally
                                    {
                                        sw1.Stop();

                                        TaskLogger($"[PERF] BusinessProc1 for op: {brpc.OperationId} took: {sw1.ElapsedMilliseconds} ms", LogSeverity.Warn);
                                    }
                                }
                                finally
                                {
                                    dbapi.CloseConnection();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    IocManager.Instance.Release(alertGenerationService);
                }
            }
        }
        finally
		{
			TaskLogger("ExecuteBusinessLogicProcess - END");
		}
	}

	/// <summary>
	/// Writes the collected messages into a text file, stores it as a binary object and sends the
	/// notification user a link to download it; returns without writing when no notification user
	/// is set.
	/// </summary>
	private async Task GenerateErrorReportFileAndSendNotificationAsync(string message, ConcurrentBag<string> messages)
	{
		TaskLogger("GenerateErrorReportFileAndSendNotificationAsync - START");

		try
		{
			if (_userToNotifyFailures == null)
			{
				return;
			}

			var idx = 0;
			var msg = L(message);
			// Rule line as long as the localized header, e.g. a 12-character header gets 12 '='
			// characters above and below it.
			var dbl = new string('=', msg.Length);

            using (var ms = new MemoryStream())
			{
				using (var writer = new StreamWriter(ms))
				{
					using (var uow = UnitOfWorkManager.Begin())
					{
						using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
						{
							writer.WriteLine(dbl);
							writer.WriteLine(msg);
							writer.WriteLine(dbl);
							writer.WriteLine();

							writer.WriteLine(LGlobals("Lbl.Errors"));

							foreach (var x in messages.ToArray())
							{
								// Lines are numbered from 1 in the order ToArray returns them,
								// which for a ConcurrentBag need not match insertion order;
								// embedded line breaks become spaces so each message stays on one
								// line.
								writer.WriteLine($"  {++idx} {x.Replace(Environment.NewLine, " ")}");
							}

							// Flushing moves the writer's buffered text into the MemoryStream;
							// without it ToArray below could miss the end of the report.
							await writer.FlushAsync();

							ms.Position = 0;

							// Ties the stored object to this execution and task, e.g.
							// TASKSTATUS=<execution id>|Sos.OperationCapturedThroughApi.
							var filename = $"TASKSTATUS={_executionId}|{TaskName}";

                            // Expiry counts from the start of today, not from the current time,
                            // plus the shared attachment-expiration offset.
                            var binobj = new BinaryObject(_tenantId, ms.ToArray(), filename, Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));

                            await _binaryObjectManager.SaveAsync(binobj);

							// The unit of work completes before the notification is dispatched, so
							// the object the link points to is committed first.
							await uow.CompleteAsync();

							// Id and display name are URL-escaped because they go into the query
							// string of the download link.
							var encNotificationId = Uri.EscapeDataString(binobj.Id.ToString());
							var encDisplayName = Uri.EscapeDataString("SOS Operation Captured Through API Error Report.txt");

							var url = $"/File/DownloadBinaryFile?id={encNotificationId}&contentType=application/octect-stream&fileName={encDisplayName}";

							await DispatchNotificationAsync(_tenant,
								new WorkerNotificationData
								{
									NotificationName = "Notification.BackgroundJob",
									Message = L("SosOperationCapturedThroughApi.Msg.Failed"),
									TenantId = _tenantId,
									UserIds = new[] { _userToNotifyFailures.UserId },
									Severity = NotificationSeverity.Error,
									DownloadUrl = url
								});
						}
					}
				}
			}
		}
		finally
		{
			TaskLogger("GenerateErrorReportFileAndSendNotificationAsync - END");
		}
	}

	/// <summary>
	/// The enabled alert configurations that the tenant's capture configuration of this business
	/// lists; an operation captured through the API runs the same alerts as a captured file would.
	/// </summary>
	private System.Collections.Generic.List<SosAlertConfigurationDto> LoadAlertConfigurations()
	{
		TaskLogger("LoadAlertConfigurations - START");

		try
		{
			using (var uow = UnitOfWorkManager.Begin())
			using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
			{
				var cntx = UnitOfWorkManager.Current.GetDbContext<EntityFrameworkCore.ComplianceDbContext>();

				// Each capture configuration of this tenant and business stores a JSON array of
				// alert ids, and an empty value deserializes to an empty array; AsEnumerable runs
				// the JSON step in memory, and ids are flattened and deduplicated, e.g. [5,2] and
				// [2,9] give 5, 2, 9.
				var alertIds = cntx.SosCaptureConfiguration
					.Where(x => x.TenantId == _tenantId && !x.IsDeleted && x.Business == _business)
					.Select(x => x.SerializedAlertConfigurations)
					.AsEnumerable()
					.SelectMany(x => x.DeserializeFromJson(Array.Empty<long>()))
					.Distinct()
					.ToArray();

				// Keeps only enabled, non-deleted configurations among those ids, ordered by Id,
				// which fixes the order of alert generation; with no capture configuration the
				// list is empty and stage 1 is skipped.
				var result = cntx.SosAlertConfiguration
					.Where(x => x.TenantId == _tenantId && !x.IsDeleted && x.IsEnabled && alertIds.Contains(x.Id))
					.OrderBy(x => x.Id)
					.AsEnumerable()
					.Select(x => _objectMapper.Map<SosAlertConfigurationDto>(x))
					.ToList();

				uow.Complete();

				return result;
			}
		}
		finally
		{
			TaskLogger("LoadAlertConfigurations - END");
		}
	}

	/// <summary>
	/// Reads the control row by id with a plain ADO.NET query and returns null when no row matches.
	/// </summary>
	private SosCaptureBusinessRulesProcessControl GetBusinessRulesProcessControlRecord(string id)
	{
		TaskLogger("GetBusinessRulesProcessControlRecord - START");

		try
		{
			using (var conn = GetDbConnection(_tenant))
			{
				using (var cmd = conn.CreateCommand())
				{
					try
					{
						cmd.CommandType = System.Data.CommandType.Text;
						// The nolock hint reads the row without taking shared locks.
						cmd.CommandText = @"select [Id]
                                                      , [TenantId]
                                                      , [CreationTime]
                                                      , [OperationId]
                                                      , [BusinessRulesIdentifier]
                                                      , [BusinessRules0]
                                                      , [BusinessRules1]
                                                      , [PersonId]
                                                      , [EmpresaPersonaId]
                                                      , [SucursalPersonaId]
                                                      , [EmpresaOperacionId]
                                                      , [SucursalOperacionId]
                                                      , [ExecutionId]
                                                   from [Sos].[CaptureBusinessRulesProcessControl] with (nolock)
                                                  where [Id] = @p_Id";

						// Parameter size is set to the exact length of the id string.
						cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_Id", System.Data.SqlDbType.NVarChar)
						{
							Value = id,
							Size = id.Length
						});

						conn.Open();

						cmd.Connection = conn;

						using (var rdr = cmd.ExecuteReader())
						{
							// Only the first row is read; columns 8 to 12 map DBNull to null,
							// while the earlier columns are read as non-null values.
							if (rdr.Read())
							{
								return new SosCaptureBusinessRulesProcessControl()
								{
									Id = rdr.GetString(0),
									TenantId = rdr.GetInt32(1),
									CreationTime = rdr.GetDateTime(2),
									OperationId = rdr.GetString(3),
									BusinessRulesIdentifier = rdr.GetString(4),
									BusinessRules0 = rdr.GetBoolean(5),
									BusinessRules1 = rdr.GetBoolean(6),
									PersonId = rdr.GetInt64(7),
									EmpresaPersonaId = (rdr.IsDBNull(8) ? null : rdr.GetInt32(8)),
									SucursalPersonaId = (rdr.IsDBNull(9) ? null : rdr.GetInt32(9)),
									EmpresaOperacionId = (rdr.IsDBNull(10) ? null : rdr.GetInt32(10)),
									SucursalOperacionId = (rdr.IsDBNull(11) ? null : rdr.GetInt32(11)),
									ExecutionId = (rdr.IsDBNull(12) ? null : rdr.GetString(12))
								};
							}
						}

						// Reached only when no row matched, because returning from inside the
						// reader block skips it; the finally still closes the connection in both
						// cases.
						cmd.Connection = null;
					}
					finally
					{
						conn.Close();
					}
				}
			}

			return null;
		}
		finally
		{
			TaskLogger("GetBusinessRulesProcessControlRecord - END");
		}
	}

	/// <summary>
	/// Looks up a string in the Globals localization source rather than this job's Sos source.
	/// </summary>
	private string LGlobals(string n)
	{
		return LocalizationManager.GetString(new LocalizableString(n, "Globals"));
	}

	/// <summary>
	/// Validates in a fixed order and throws ArgumentException at the first missing value; fields
	/// assigned before the failure keep their values for the failure branches in ExecuteAsync.
	/// </summary>
	private async Task ProcessArgumentsAync(JobArgs args)
	{
		if (args.TenantId <= 0)
		{
			throw new ArgumentException("Missing args.TenantId!");
		}

		_tenantId = args.TenantId;
		_tenant = GetTenant(_tenantId);

		if (string.IsNullOrWhiteSpace(args.ExecutionId))
		{
			throw new ArgumentException("Missing args.ExecutionId!");
		}

		_executionId = args.ExecutionId;

		if (args.User == null)
		{
			throw new ArgumentException("Missing args.User!");
		}

		_userIdentifier = args.User;

		var arg = args.Args.FirstOrDefault(x => x.Name == BusinessArgName);

		if (arg == null || string.IsNullOrWhiteSpace(arg.Value))
		{
			throw new ArgumentException($"Argument {BusinessArgName} is null or empty.");
		}

		// Enum.Parse is case-sensitive and also accepts numeric text; an unknown name throws
		// ArgumentException, handled like the other argument errors.
		_business = Enum.Parse<SosBusinesses>(arg.Value);

		arg = args.Args.FirstOrDefault(x => x.Name == BusinessRulesProcessControlIdArgName);

		if (arg == null || string.IsNullOrWhiteSpace(arg.Value))
		{
			throw new ArgumentException($"Argument {BusinessRulesProcessControlIdArgName} is null or empty.");
		}

		_businessRulesProcessControlId = arg.Value;

		// Read last, so any argument error above leaves _userToNotifyFailures null and produces no
		// user notification.
		var userToNotifyFailures = await _settingManager.GetSettingValueForTenantAsync("Sos.Automation.Notification.User.Id", _tenantId);

		if (userToNotifyFailures.IsPresent())
		{
			_userToNotifyFailures = UserIdentifier.Parse(userToNotifyFailures);
		}

		WriteLogHeader(args, _executionId, TaskName, L("SosOperationCapturedThroughApi.FriendlyName"), L("SosOperationCapturedThroughApi.Description"));
	}

	/// <summary>
	/// Called from the alert service's completion callback; sets the operation's BusinessRules1
	/// flag and then deletes its control row, as two separate commands on the caller's open
	/// connection with no transaction started here.
	/// </summary>
	private void RemoveProcessControlRecordAndSetOperationBusinessRules1(SqlServerApi dbapi, Type operationType, SosCaptureBusinessRulesProcessControl brpc)
	{
		TaskLogger("RemoveProcessControlRecordAndSetOperationBusinessRules1 - START");

		try
		{
			var sw1 = System.Diagnostics.Stopwatch.StartNew();
            
			using (var cmd1 = dbapi.CreateCommand(System.Data.CommandType.Text, -1))
			{
				// The table name comes from the operation entity type of the current business,
				// while the operation id is passed as a parameter.
				cmd1.CommandText = "UPDATE [Sos].[" + operationType.GetEntityTableName() + "] SET [BusinessRules1] = 1 WHERE [Id] = @p_Id";

				cmd1.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_Id", System.Data.SqlDbType.NVarChar) { Value = brpc.OperationId, Size = brpc.OperationId.Length });

                TaskLogger(cmd1, $"Setting BusinessRules1 for op: {brpc.OperationId}");

                dbapi.ExecuteNonQuery(cmd1);
            }

			sw1.Stop();

            // Only timings of 10 ms or more are logged; faster commands leave no perf line.
            if (sw1.ElapsedMilliseconds > 9)
            {
				TaskLogger($"[PERF] UPDATE {operationType.GetEntityTableName()} {brpc.OperationId} took: {sw1.ElapsedMilliseconds} ms", LogSeverity.Warn);
            }

			sw1 = System.Diagnostics.Stopwatch.StartNew();

			using (var cmd2 = dbapi.CreateCommand(System.Data.CommandType.Text, -1))
			{
				cmd2.CommandText = "DELETE FROM [Sos].[CaptureBusinessRulesProcessControl] WHERE [Id] = @p_Id";

				cmd2.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_Id", System.Data.SqlDbType.NVarChar) { Value = brpc.Id, Size = brpc.Id.Length });

				TaskLogger(cmd2, $"Removing CaptureBusinessRulesProcessControl record: {brpc.Id}");

                dbapi.ExecuteNonQuery(cmd2);
			}

			sw1.Stop();

			if (sw1.ElapsedMilliseconds > 9)
			{
				TaskLogger($"[PERF] DELETE CaptureBusinessRulesProcessControl {brpc.Id} took: {sw1.ElapsedMilliseconds} ms", LogSeverity.Warn);
			}
		}
		finally
		{
			TaskLogger("RemoveBusinessControlRecordAndSetOperationBusinessRules1 - END");
		}
	}

	#endregion // Background Job
}
