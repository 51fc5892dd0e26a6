/*
 * Runs a risk assessment for one customer or supplier against one risk matrix as a background job,
 * and records the result. ExecuteAsync first reads and checks the job arguments through
 * ProcessArguments, which fills the tenant, execution, user, entity and matrix fields. It then
 * marks the execution as running, loads and validates the matrix, and lets RiskAssessmentService
 * evaluate the entity. A non-null result is written through RegisterCustomerRiskEvaluation or
 * RegisterSupplierRiskEvaluation inside one SqlServerApi transaction. Every outcome ends by
 * setting the execution status and, for failures or when asked, sending a notification to the
 * requesting user.
 */
namespace Peltafen.Compliance.RiskMatrix
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Abp;
    using Abp.Dependency;
    using Abp.Domain.Entities;
    using Abp.Domain.Uow;
    using Abp.EntityFrameworkCore.Uow;
    using Abp.Logging;
    using Abp.MultiTenancy;
    using Abp.Notifications;
    using Abp.Timing;
    using Microsoft.EntityFrameworkCore;
    using System.Diagnostics;
    using Peltafen.Compliance.Agent;
    using Peltafen.Compliance.Data;
    using Peltafen.Compliance.Data.Query;
    using Peltafen.Compliance.EntityFrameworkCore;
    using Peltafen.Compliance.Errors;
    using Peltafen.Compliance.MultiTenancy;
    using Peltafen.Compliance.Notifications.Dto;
    using Peltafen.Compliance.People;
    using Peltafen.Compliance.People.Customers;
    using Peltafen.Compliance.People.Suppliers;
    using Peltafen.Compliance.RiskMatrix.Operational;
    using Peltafen.Compliance.RiskMatrix.Parametrization;

    /// <summary>
    /// Marks the job as running on the tenant side, so the work below assumes a tenant id taken
    /// from the job arguments.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class EntityRiskAssessmentAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        /// <summary>
        /// Job name used as the prefix of every log line and passed to the log header.
        /// </summary>
        public const string TaskName = "RiskMatrix.EntityRiskAssessmentJob";
        /// <summary>
        /// Argument names are matched with ==, which is exact and case-sensitive, so "entityid"
        /// would not be found and the job would fail with an ArgumentException.
        /// </summary>
        public const string EntityIdArgName = "EntityId";
        public const string MatrixIdArgName = "MatrixId";
        public const string NotRegisterIfEqualsToLastArgName = "NotRegisterIfEqualsToLast";
        public const string EmitSuccessNotificationArgName = "EmitSuccessNotification";
        /// <summary>
        /// Filled by ProcessArguments before any database work; ExecuteAsync relies on these values
        /// for the rest of the run.
        /// </summary>
        private long _entityId;
        private long _matrixId;
        /// <summary>
        /// Both flags default to false when their argument is missing or cannot be parsed as a
        /// bool.
        /// </summary>
        private bool _notRegisterIfEqualToLast;
        private bool _emitSuccessNotification;

        public EntityRiskAssessmentAsyncBackgroundJob() : base()
        {
            // L(...) keys below are looked up in this source; keys from other sources go through
            // LS with an explicit source name.
            LocalizationSourceName = "RiskMatrix";
        }

        /// <summary>
        /// Executes the job.
        /// </summary>
        /// <param name="args">Job argument.</param>
        public override async Task ExecuteAsync(JobArgs args)
        {
            // This check sits outside the try block, so a null argument reaches the caller without
            // any status update or notification.
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            // Declared before the try so the finally block can release the service, and so the
            // success notification can use personName and matrix.
            RiskAssessment assessment = null;
            RiskAssessmentService riskAssessmentService = null;
            // Timing starts before argument parsing, so the logged duration also covers failed and
            // cancelled runs.
            Stopwatch sw = Stopwatch.StartNew();
            string personName;
            MatrixConfiguration matrix;
            try
            {
                // Must run first: every later call reads the tenant, execution and user fields
                // that this method fills.
                ProcessArguments(args);

                // The status service reports the execution as running before any evaluation work
                // starts.
                await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                // The service gets the tenant and execution ids as named constructor arguments. It
                // is resolved by hand, so the finally block must hand it back with Release.
                riskAssessmentService = IocManager.Instance.Resolve<RiskAssessmentService>(new { tenantId = _tenantId, executionId = _executionId });

                // The unit of work is scoped to the tenant from the arguments, and the DbContext
                // comes from that unit of work, so queries through cntx run under the job's
                // tenant.
                using (IUnitOfWorkCompleteHandle uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                using (ComplianceDbContext cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                {
                    // Validation runs before the target entity is read, so a bad matrix fails the
                    // job before any entity lookup happens.
                    matrix = await riskAssessmentService.GetMatrixConfigurationAsync(cntx, _matrixId);
                    riskAssessmentService.ValidateMatrixConfiguration(matrix);

                    // The matrix decides which entity table _entityId refers to. An unknown target
                    // value throws in the last branch and is reported through the
                    // PeltafenComplianceException handler.
                    if (matrix.TargetEntity == MatrixTargetEntity.Customer)
                    {
                        // Retrieve the data to be evaluated.
                        Customer customer = cntx.Customers
                            .AsNoTracking()
                            .FirstOrDefault(x => x.Id == _entityId);
                        // The TenantId comparison also rejects a customer that belongs to a
                        // different tenant, and reports it as not found rather than evaluating it.
                        if (customer == null || customer.TenantId != _tenantId)
                        {
                            throw new ValidationException(L("EntityRiskAssessmentAsyncBackgroundJob.Val.CustomerNotFound", _entityId));
                        }
                        // The person name is needed only for the success message.
                        personName = cntx.People.AsNoTracking().FirstOrDefault(x => x.Id == customer.PersonId).Name;

                        // A null result skips all writes, yet the job still ends as a success; the
                        // last argument is the NotRegisterIfEqualsToLast flag from the job
                        // arguments.
                        assessment = riskAssessmentService.ExecuteRiskEvaluation(cntx, matrix, customer.Id, _notRegisterIfEqualToLast);
                        if (assessment != null)
                        {
                            // The rows are written through a separate connection built from the
                            // tenant's connection, not through cntx. Their commit therefore
                            // happens here, before the unit of work completes.
                            using (SqlServerApi dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                            {
                                try
                                {
                                    dbapi.OpenConnection();
                                    // All inserts and updates for one assessment share this
                                    // transaction, so the header, its concept rows and the linked
                                    // updates are stored together or not at all.
                                    dbapi.BeginTransaction();

                                    RegisterCustomerRiskEvaluation(dbapi, matrix, assessment);

                                    dbapi.CommitTransaction();
                                }
                                catch (Exception)
                                {
                                    // Rolls back any partial writes, then rethrows so the outer
                                    // handlers set the Failed status and notify the user.
                                    dbapi.RollbackTransaction();
                                    throw;
                                }
                                finally
                                {
                                    // Runs on success and on failure alike, so the connection is
                                    // closed before the SqlServerApi is disposed.
                                    dbapi.CloseConnection();
                                }
                            }
                        }
                    }
                    else if (matrix.TargetEntity == MatrixTargetEntity.Supplier)
                    {
                        // Retrieve the data to be evaluated.
                        Supplier supplier = cntx.Suppliers
                            .AsNoTracking()
                            .AsNoTracking()
                            .FirstOrDefault(x => x.Id == _entityId);
                        // Same tenant check as for customers: a supplier from another tenant is
                        // treated as missing.
                        if (supplier == null || supplier.TenantId != _tenantId)
                        {
                            throw new ValidationException(L("EntityRiskAssessmentAsyncBackgroundJob.Val.SupplierNotFound", _entityId));
                        }
                        personName = cntx.People.AsNoTracking().FirstOrDefault(x => x.Id == supplier.PersonId).Name;

                        // Evaluation and registration mirror the customer branch; only the
                        // register method differs, and it writes SupplierId and updates the
                        // Supplier table.
                        assessment = riskAssessmentService.ExecuteRiskEvaluation(cntx, matrix, supplier.Id, _notRegisterIfEqualToLast);
                        if (assessment != null)
                        {
                            // Uses its own connection and transaction, as in the customer branch.
                            using (SqlServerApi dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                            {
                                try
                                {
                                    dbapi.OpenConnection();
                                    dbapi.BeginTransaction();

                                    RegisterSupplierRiskEvaluation(dbapi, matrix, assessment);

                                    dbapi.CommitTransaction();
                                }
                                catch (Exception)
                                {
                                    dbapi.RollbackTransaction();
                                    throw;
                                }
                                finally
                                {
                                    dbapi.CloseConnection();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Besides rejecting unknown targets, this throw means that every path
                        // reaching the success notification has assigned both personName and
                        // matrix.
                        throw new PeltafenComplianceException("Invalid risk matrix target entity.");
                    }
                    
                    // The unit of work completes only after the assessment transaction has
                    // committed; an exception earlier leaves it uncompleted.
                    await uow.CompleteAsync();
                }

                // Success is recorded only after all writes and the unit of work have completed.
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Success);

                // Success notifications are sent only when the EmitSuccessNotification argument
                // parsed as true; failures below always notify.
                if (_emitSuccessNotification)
                {
                    WorkerNotificationData notificationData = new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("EntityRiskAssessmentAsyncBackgroundJob.Msg.Success", personName, matrix.Name),
                        TenantId = _tenantId,
                        UserIds = new long[] { _userIdentifier.UserId },
                        Severity = NotificationSeverity.Success
                    };
                    await DispatchNotificationAsync(_tenant, notificationData);
                }
            }
            catch (ValidationException vlex)
            {
                // Validation failures, such as an entity not found, are sent to the user at Warn
                // severity with the exception's own localized message.
                TaskLogger($"{TaskName} failed with ValidationException", vlex, LogSeverity.Error);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, vlex.Message);
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = vlex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Warn
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            catch (ConfigurationException cnfgex)
            {
                // Configuration and domain exceptions pass their message straight to the user at
                // Error severity.
                TaskLogger($"{TaskName} failed with ConfigurationException", cnfgex, LogSeverity.Error);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, cnfgex.Message);
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = cnfgex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Error
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            catch (PeltafenComplianceException wsex)
            {
                TaskLogger($"{TaskName} failed with PeltafenComplianceException", wsex, LogSeverity.Error);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = wsex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Error
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as Cancelled rather than Failed, and the message joins
                // the job's friendly name with a shared cancelled text.
                TaskLogger($"{TaskName} cancelled as user requested", LogSeverity.Warn);
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);
                // Example: friendly name "Risk assessment" and global text "cancelled" give "Risk
                // assessment: cancelled".
                string localizedError = $"{L("EntityRiskAssessmentAsyncBackgroundJob.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}";
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = localizedError,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Warn
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            catch (ArgumentException argex)
            {
                TaskLogger($"{TaskName} failed with ArgumentException", argex, LogSeverity.Error);
                // ProcessArguments throws ArgumentException, possibly before the execution id is
                // stored. The status call is guarded so a failure there still lets the
                // notification go out.
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, argex.Message);
                }
                catch (Exception exx)
                {
                    TaskLogger($"{TaskName} failed to register state", exx, LogSeverity.Error);
                }
                // The user gets a generic localized text here, not the exception message, which
                // names the missing argument.
                string localizedError = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = localizedError,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Error
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            catch (Exception ex)
            {
                // Catch-all for anything not handled above; it is logged with the full exception
                // and reported at Fatal severity.
                TaskLogger($"{TaskName} failed", ex, LogSeverity.Error);
                // Guarded like the ArgumentException case, so a failing status service does not
                // stop the notification.
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
                }
                catch (Exception exx)
                {
                    TaskLogger($"{TaskName} failed to register state", exx, LogSeverity.Error);
                }
                WorkerNotificationData notificationData = new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = L("RiskAssessmentAsyncBackgroundJob.Msg.Failed"),
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = NotificationSeverity.Fatal
                };
                await DispatchNotificationAsync(_tenant, notificationData);
            }
            finally
            {
                // Null when the job failed before resolution, for example on bad arguments.
                if (riskAssessmentService != null)
                {
                    IocManager.Instance.Release(riskAssessmentService);
                }
                sw.Stop();
                // Logs the elapsed time as days.hours:minutes:seconds.milliseconds; a run of 1
                // minute 5.3 seconds logs "0.0:1:5.300".
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Reads the required tenant, execution and user values, then the named entries of
        /// args.Args, and throws ArgumentException for any required value that is missing or
        /// invalid.
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            // Zero or negative tenant ids are rejected before GetTenant is called.
            if (args.TenantId <= 0)
            {
                throw new ArgumentException($"Missing {nameof(args.TenantId)}!");
            }
            _tenantId = args.TenantId;
            // The tenant object is used later for the database connection and for notifications.
            _tenant = GetTenant(_tenantId);

            // Null, empty and whitespace-only execution ids are all rejected.
            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException($"Missing {nameof(args.ExecutionId)}!");
            }
            _executionId = args.ExecutionId;

            // The user is required because every notification and the CreatorUserId columns use
            // its UserId.
            if (args.User == null)
            {
                throw new ArgumentException($"Missing {nameof(args.User)}!");
            }
            _userIdentifier = args.User;

            // With duplicate argument names, FirstOrDefault takes the first match.
            JobArg arg = args.Args.FirstOrDefault(x => x.Name == EntityIdArgName);
            // The value must parse as a long: "42" gives 42, while "4.2" or an empty value throws.
            if (arg == null || !long.TryParse(arg.Value, out long longValue))
            {
                throw new ArgumentException($"Missing or invalid argument: {EntityIdArgName}.");
            }
            _entityId = longValue;

            // Uses the same rule as EntityId; the parsed value is reused through longValue.
            arg = args.Args.FirstOrDefault(x => x.Name == MatrixIdArgName);
            if (arg == null || !long.TryParse(arg.Value, out longValue))
            {
                throw new ArgumentException($"Missing or invalid argument: {MatrixIdArgName}.");
            }
            _matrixId = longValue;

            arg = args.Args.FirstOrDefault(x => x.Name == NotRegisterIfEqualsToLastArgName);
            // A missing argument falls back to "False". bool.TryParse ignores case, so "true" and
            // "TRUE" give true, while values such as "1" or "yes" fail to parse and also give
            // false.
            if (bool.TryParse(arg?.Value ?? "False", out bool boolValue))
            {
                _notRegisterIfEqualToLast = boolValue;
            }
            else
            {
                _notRegisterIfEqualToLast = false;
            }

            arg = args.Args.FirstOrDefault(x => x.Name == EmitSuccessNotificationArgName);
            // Same fallback rule as above: anything other than a parseable true leaves success
            // notifications off.
            if (bool.TryParse(arg?.Value ?? "False", out boolValue))
            {
                _emitSuccessNotification = boolValue;
            }
            else
            {
                _emitSuccessNotification = false;
            }

            // The log header is written only after every argument has been accepted.
            WriteLogHeader(args, _executionId, TaskName, L("EntityRiskAssessmentAsyncBackgroundJob.FriendlyName"), L("EntityRiskAssessmentAsyncBackgroundJob.Description"));
        }

        /// <summary>
        /// Writes one customer assessment on the open transaction. The header row goes in first to
        /// obtain its generated id. The concept rows and the update linking the previous assessment
        /// both need that id, so that order must be kept.
        /// </summary>
        private void RegisterCustomerRiskEvaluation(SqlServerApi dbapi, MatrixConfiguration matrix, RiskAssessment assessment)
        {
            // Holds the generated id of the new header row; it stays 0 only if the insert fails,
            // which aborts the method.
            long assessmentId = 0;

            // One timestamp is taken so the header and every concept row share the same
            // CreationTime.
            DateTime nwDate = Clock.Now.Truncate();
            TaskLogger("RegisterCustomerRiskEvaluation - START", LogSeverity.Info);
            try
            {

                // The table is named by schema and object, here RM and RiskAssessment.
                InsertStatement insertStatement = new InsertStatement(new DatabaseObject("RM", "RiskAssessment"));
                // The autonumeric column lets the database generate the Id, which
                // ExecuteNonQueryAndGetId returns below.
                insertStatement.Columns.Add(new AutonumericColumn());
                insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Long, assessment.TenantId));
                insertStatement.Columns.Add(new SetColumn("PersonId", DataType.Long, assessment.PersonId));
                insertStatement.Columns.Add(new SetColumn("CustomerId", DataType.Long, assessment.CustomerId));
                insertStatement.Columns.Add(new SetColumn("MatrixId", DataType.Long, assessment.MatrixId));
                insertStatement.Columns.Add(new SetColumn("RiskLevel1", DataType.Decimal, assessment.RiskLevel1));
                insertStatement.Columns.Add(new SetColumn("RiskLevel2", DataType.Decimal, assessment.RiskLevel2));
                insertStatement.Columns.Add(new SetColumn("RiskLevel3", DataType.Decimal, assessment.RiskLevel3));
                insertStatement.Columns.Add(new SetColumn("RiskLevel4", DataType.Decimal, assessment.RiskLevel4));
                insertStatement.Columns.Add(new SetColumn("BatchExecutionId", DataType.String, assessment.BatchExecutionId));
                insertStatement.Columns.Add(new SetColumn("PonderacionTotal", DataType.Int, assessment.PonderacionTotal));
                insertStatement.Columns.Add(new SetColumn("Igr", DataType.Decimal, assessment.Igr));
                // The PrevAssessmentId column is omitted entirely when there is no previous
                // assessment.
                if (assessment.PrevAssessment != null)
                {
                    insertStatement.Columns.Add(new SetColumn("PrevAssessmentId", DataType.Long, assessment.PrevAssessment.Id));
                }

                // CreatorUserId is the requesting user from the job arguments, not the
                // assessment's tenant or person.
                insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nwDate));
                insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, _userIdentifier.UserId));
                using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertStatement))
                {
                    TaskLogger(cmd, "Inserting risk assessment...", LogSeverity.Debug);
                    // The returned id becomes the foreign key for each concept row and the forward
                    // link on the previous assessment.
                    assessmentId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                }

                // One row is written per concept, each pointing to the header through
                // AssessmentId; an empty Concepts list writes only the header.
                foreach (RiskAssessmentConcept concept in assessment.Concepts)
                {
                    insertStatement = new InsertStatement(new DatabaseObject("RM", "RiskAssessmentConcept"));
                    insertStatement.Columns.Add(new SetColumn("AssessmentId", DataType.Long, assessmentId));
                    insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Long, concept.TenantId));
                    insertStatement.Columns.Add(new SetColumn("Index", DataType.Decimal, concept.Index));
                    insertStatement.Columns.Add(new SetColumn("Igr", DataType.Decimal, concept.Igr));
                    insertStatement.Columns.Add(new SetColumn("Ponderacion", DataType.Int, concept.Ponderacion));
                    // The bool is turned into 1 or 0 for the Bit column type.
                    insertStatement.Columns.Add(new SetColumn("ResultIsDefault", DataType.Bit, concept.ResultIsDefault ? 1 : 0));
                    insertStatement.Columns.Add(new SetColumn("EvaluatedValue", DataType.String, concept.EvaluatedValue));
                    insertStatement.Columns.Add(new SetColumn("Name", DataType.String, concept.Name));
                    insertStatement.Columns.Add(new SetColumn("Weight", DataType.Decimal, concept.Weight));
                    insertStatement.Columns.Add(new SetColumn("DataSetColumnName", DataType.String, concept.DataSetColumnName));
                    insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nwDate));
                    insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, _userIdentifier.UserId));
                    using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertStatement))
                    {
                        TaskLogger(cmd, $"Inserting risk assessment concept {concept.Index}", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }

                // Completes the two-way chain: the new row already stores PrevAssessmentId, and
                // this sets the previous row's NextAssessmentId to the new id.
                if (assessment.PrevAssessment != null)
                {
                    UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("RM", "RiskAssessment"));
                    updateStatement.Columns.Add(new SetColumn("NextAssessmentId", DataType.Long, assessmentId));
                    updateStatement.WhereConditions.Add(new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.Long), ComparisonOperator.Equal, assessment.PrevAssessment.Id)));
                    using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(updateStatement))
                    {
                        TaskLogger(cmd, $"Updating previous assessment next assessment reference", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }


                // When the matrix enables it, the customer row also receives the new assessment
                // id, its Igr and its PonderacionTotal, so the latest result can be read from the
                // customer itself.
                if (matrix.SetEntityIGR)
                {
                    UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("People", "Customer"));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentId", DataType.Long, assessmentId));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentIgr", DataType.Decimal, assessment.Igr));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentPonderacionTotal", DataType.Int, assessment.PonderacionTotal));
                    updateStatement.WhereConditions.Add(new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.Long), ComparisonOperator.Equal, assessment.CustomerId)));
                    using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(updateStatement))
                    {
                        TaskLogger(cmd, $"Setting customer IGR", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }

            }
            finally
            {
                // The END line is logged even when a write throws, so the log still pairs START
                // and END.
                TaskLogger("RegisterCustomerRiskEvaluation - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Same write sequence as the customer version, but it stores SupplierId and updates the
        /// People.Supplier row when the matrix enables that.
        /// </summary>
        private void RegisterSupplierRiskEvaluation(SqlServerApi dbapi, MatrixConfiguration matrix, RiskAssessment assessment)
        {
            long assessmentId = 0;

            // Shared timestamp for the header and all concept rows, as in the customer version.
            DateTime nwDate = Clock.Now.Truncate();
            TaskLogger("RegisterSupplierRiskEvaluation - START", LogSeverity.Info);
            try
            {

                InsertStatement insertStatement = new InsertStatement(new DatabaseObject("RM", "RiskAssessment"));
                insertStatement.Columns.Add(new AutonumericColumn());
                insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Long, assessment.TenantId));
                insertStatement.Columns.Add(new SetColumn("PersonId", DataType.Long, assessment.PersonId));
                // This column replaces CustomerId from the customer version; the other header
                // columns are the same.
                insertStatement.Columns.Add(new SetColumn("SupplierId", DataType.Long, assessment.SupplierId));
                insertStatement.Columns.Add(new SetColumn("MatrixId", DataType.Long, assessment.MatrixId));
                insertStatement.Columns.Add(new SetColumn("RiskLevel1", DataType.Decimal, assessment.RiskLevel1));
                insertStatement.Columns.Add(new SetColumn("RiskLevel2", DataType.Decimal, assessment.RiskLevel2));
                insertStatement.Columns.Add(new SetColumn("RiskLevel3", DataType.Decimal, assessment.RiskLevel3));
                insertStatement.Columns.Add(new SetColumn("RiskLevel4", DataType.Decimal, assessment.RiskLevel4));
                insertStatement.Columns.Add(new SetColumn("BatchExecutionId", DataType.String, assessment.BatchExecutionId));
                insertStatement.Columns.Add(new SetColumn("PonderacionTotal", DataType.Int, assessment.PonderacionTotal));
                insertStatement.Columns.Add(new SetColumn("Igr", DataType.Decimal, assessment.Igr));
                if (assessment.PrevAssessment != null)
                {
                    insertStatement.Columns.Add(new SetColumn("PrevAssessmentId", DataType.Long, assessment.PrevAssessment.Id));
                }

                insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nwDate));
                insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, _userIdentifier.UserId));
                using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertStatement))
                {
                    TaskLogger(cmd, "Inserting risk assessment...", LogSeverity.Debug);
                    // The generated id links the concept rows and the previous assessment to this
                    // header.
                    assessmentId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                }

                foreach (RiskAssessmentConcept concept in assessment.Concepts)
                {
                    insertStatement = new InsertStatement(new DatabaseObject("RM", "RiskAssessmentConcept"));
                    insertStatement.Columns.Add(new SetColumn("AssessmentId", DataType.Long, assessmentId));
                    insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Long, concept.TenantId));
                    insertStatement.Columns.Add(new SetColumn("Index", DataType.Decimal, concept.Index));
                    insertStatement.Columns.Add(new SetColumn("Igr", DataType.Decimal, concept.Igr));
                    insertStatement.Columns.Add(new SetColumn("Ponderacion", DataType.Int, concept.Ponderacion));
                    insertStatement.Columns.Add(new SetColumn("ResultIsDefault", DataType.Bit, concept.ResultIsDefault ? 1 : 0));
                    insertStatement.Columns.Add(new SetColumn("EvaluatedValue", DataType.String, concept.EvaluatedValue));
                    insertStatement.Columns.Add(new SetColumn("Name", DataType.String, concept.Name));
                    insertStatement.Columns.Add(new SetColumn("Weight", DataType.Decimal, concept.Weight));
                    insertStatement.Columns.Add(new SetColumn("DataSetColumnName", DataType.String, concept.DataSetColumnName));
                    insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nwDate));
                    insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, _userIdentifier.UserId));
                    using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(insertStatement))
                    {
                        TaskLogger(cmd, $"Inserting risk assessment concept {concept.Index}", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }

                // Sets the previous assessment's NextAssessmentId to the new row, completing the
                // link in both directions.
                if (assessment.PrevAssessment != null)
                {
                    UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("RM", "RiskAssessment"));
                    updateStatement.Columns.Add(new SetColumn("NextAssessmentId", DataType.Long, assessmentId));
                    updateStatement.WhereConditions.Add(new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.Long), ComparisonOperator.Equal, assessment.PrevAssessment.Id)));
                    using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(updateStatement))
                    {
                        TaskLogger(cmd, $"Updating previous assessment next assessment reference", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }


                // The supplier row is matched by SupplierId and receives the new assessment id,
                // its Igr and its PonderacionTotal.
                if (matrix.SetEntityIGR)
                {
                    UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("People", "Supplier"));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentId", DataType.Long, assessmentId));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentIgr", DataType.Decimal, assessment.Igr));
                    updateStatement.Columns.Add(new SetColumn("RiskAssessmentPonderacionTotal", DataType.Int, assessment.PonderacionTotal));
                    updateStatement.WhereConditions.Add(new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.Long), ComparisonOperator.Equal, assessment.SupplierId)));
                    using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(updateStatement))
                    {
                        TaskLogger(cmd, $"Setting supplier IGR", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(cmd);
                    }
                }

            }
            finally
            {
                // Logged in finally, so it also appears when a write fails.
                TaskLogger("RegisterSupplierRiskEvaluation - END", LogSeverity.Info);
            }
        }
    }
}
