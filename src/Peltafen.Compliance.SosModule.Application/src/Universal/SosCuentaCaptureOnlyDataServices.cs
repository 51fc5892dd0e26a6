/*
 * Inserts or updates a Sos.Cuenta row for one tenant from a data model, keyed by NumeroCuenta,
 * TipoCuentaId, EmpresaId and TenantId. Upsert opens one connection and looks the key up. It
 * inserts when no row exists, updates the optional columns and audit fields when a live row
 * exists, and leaves a soft-deleted row untouched. The lookup and write run in a loop of at most
 * three passes, repeated only after a duplicate primary key. That lets a row inserted by someone
 * else between the lookup and the insert be found and updated on the next pass. The connection is
 * closed in every outcome, and a NotSupportedException surfaces as a ValidationException.
 */
using System;
using System.Data;
using Abp.Dependency;
using Abp.MultiTenancy;
using Abp.Timing;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.SosModule.Universal
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosCuentaCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// model must not be null; userId must have a value whenever a row is written, since it is
        /// dereferenced for the audit columns.
        /// </summary>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            const string logMethodName = "Upsert";

            ThrowHelper.EnsureTenantId(tenantId);

            // One timestamp for the whole call, so the creation or modification time is the same
            // whichever pass does the write.
            var now = Clock.Now.Truncate();
            // Attempt budget, decremented at the top of each pass: passes run with count 2, 1 and
            // 0, and a duplicate key on the pass at 0 is rethrown.
            var count = 3;
            var empresaId = 0;
            var tipoCuentaId = 0L;
            // id and isDeleted live outside the loop and are set only when the lookup finds a row;
            // id 0 means no row was found.
            var id = 0L;
            var isDeleted = false;

            try
            {
                var sqlServer = GetSqlServerApi(tenantId);

                try
                {
                    sqlServer.OpenConnection();

                    do
                    {
                        count -= 1;

                        try
                        {
                            // A missing NumeroCuenta becomes an empty string so the parameter
                            // value and its Size stay defined.
                            var numeroCuenta = model.GetValueOrDefault<string>("NumeroCuenta") ?? "";
                            tipoCuentaId = model.GetValueOrDefault<long>("TipoCuentaId");
                            empresaId = model.GetValueOrDefault<int>("EmpresaId");

                            using (var cmd1 = sqlServer.CreateCommand(CommandType.Text))
                            {
                                cmd1.CommandText =
                                    "SELECT [Id], [IsDeleted] FROM [Sos].[Cuenta]\r\n" +
                                    "                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta\r\n" +
                                    "                                                     AND [TipoCuentaId] = @p_TipoCuentaId\r\n" +
                                    "                                                     AND [EmpresaId] = @p_EmpresaId\r\n" +
                                    "                                                     AND [TenantId] = @p_TenantId";

                                cmd1.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = numeroCuenta, Size = numeroCuenta.Length });
                                cmd1.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = tipoCuentaId });
                                cmd1.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = empresaId });
                                // tenantId is dereferenced here after EnsureTenantId above.
                                cmd1.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                using (var reader = sqlServer.ExecuteReader(cmd1))
                                {
                                    if (reader.Read())
                                    {
                                        id = reader.GetInt64(0);
                                        isDeleted = reader.GetBoolean(1);
                                    }
                                }
                            }

                            // No matching row: insert a new live row with creation audit fields,
                            // then leave the loop.
                            if (id == 0)
                            {
                                var stmt = new InsertStatement(new DatabaseObject("Sos", "Cuenta"));

                                stmt.Columns.Add(new SetColumn("NumeroCuenta", DataType.Char, numeroCuenta));
                                stmt.Columns.Add(new SetColumn("TipoCuentaId", DataType.BigInt, tipoCuentaId));
                                stmt.Columns.Add(new SetColumn("EmpresaId", DataType.Int, empresaId));

                                // Optional columns go into the statement only when the model
                                // carries them; absent ones are left out of the insert here and
                                // left unchanged by the update below.
                                if (model.HasColumn("Nombre")) stmt.Columns.Add(new SetColumn("Nombre", DataType.Char, model["Nombre"]));
                                if (model.HasColumn("FechaApertura")) stmt.Columns.Add(new SetColumn("FechaApertura", DataType.DateTime, model["FechaApertura"]));
                                if (model.HasColumn("LimiteDescubierto")) stmt.Columns.Add(new SetColumn("LimiteDescubierto", DataType.Money, model["LimiteDescubierto"]));
                                if (model.HasColumn("PerfilTransaccional")) stmt.Columns.Add(new SetColumn("PerfilTransaccional", DataType.Money, model["PerfilTransaccional"]));
                                if (model.HasColumn("PerfilDocumental")) stmt.Columns.Add(new SetColumn("PerfilDocumental", DataType.Money, model["PerfilDocumental"]));

                                stmt.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                                stmt.Columns.Add(new SetColumn("IsDeleted", DataType.Bit, 0));
                                stmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, now));
                                stmt.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));

                                using (var cmd2 = sqlServer.InsertCmdBuilder.BuildCommand(stmt))
                                {
                                    Logger.WriteCommand(cmd2, "Inserting cuenta...");
                                    sqlServer.ExecuteNonQuery(cmd2);
                                    // Leaving the loop here skips the update branch; the using
                                    // still disposes the command first.
                                    break;
                                }
                            }

                            // A found row that is soft-deleted is neither updated nor revived;
                            // control falls through to the break.
                            if (!isDeleted)
                            {
                                var stmt = new UpdateStatement(new DatabaseObject("Sos", "Cuenta"));

                                if (model.HasColumn("Nombre")) stmt.Columns.Add(new SetColumn("Nombre", DataType.Char, model["Nombre"]));
                                if (model.HasColumn("FechaApertura")) stmt.Columns.Add(new SetColumn("FechaApertura", DataType.DateTime, model["FechaApertura"]));
                                if (model.HasColumn("LimiteDescubierto")) stmt.Columns.Add(new SetColumn("LimiteDescubierto", DataType.Money, model["LimiteDescubierto"]));
                                if (model.HasColumn("PerfilTransaccional")) stmt.Columns.Add(new SetColumn("PerfilTransaccional", DataType.Money, model["PerfilTransaccional"]));
                                if (model.HasColumn("PerfilDocumental")) stmt.Columns.Add(new SetColumn("PerfilDocumental", DataType.Money, model["PerfilDocumental"]));

                                stmt.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime, now));
                                stmt.Columns.Add(new SetColumn("LastModifierUserId", DataType.BigInt, userId.Value));

                                // Updates by the Id found in the lookup rather than by the natural
                                // key.
                                stmt.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equals, id)));

                                using (var cmd2 = sqlServer.UpdateCmdBuilder.BuildCommand(stmt))
                                {
                                    Logger.WriteCommand(cmd2, "Updating cuenta...");
                                    sqlServer.ExecuteNonQuery(cmd2);
                                }
                            }

                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation errors pass through without logging.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            // A duplicate key is the only case retried. On a retry, the lookup can
                            // find the row that caused the collision and take the update path
                            // instead of inserting again.
                            if (count == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.{logMethodName}", ex);
                                throw;
                            }

                            Logger.Warn($"Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException ex)
                        {
                            // Data access errors and all other exceptions are logged with the
                            // class and method name and rethrown, which ends the loop.
                            Logger.Error($"Fallo en {GetType().FullName}.{logMethodName}", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Fallo en {GetType().FullName}.{logMethodName}", ex);
                            throw;
                        }
                    } while (count > 0);
                }
                finally
                {
                    // Runs after success, after a break, and after every rethrow, including a
                    // failure in OpenConnection.
                    sqlServer.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException from getting the connection or from inside the loop,
                // where it was already logged, is rethrown as a ValidationException with the same
                // message.
                throw new ValidationException(ex.Message);
            }
        }
    }
}
