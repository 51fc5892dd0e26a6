/*
 * Writes one captured boleto row into Sos.AlycBoleto for a tenant, inserting or updating it
 * depending on whether its CodigoBoleto already exists. Upsert first resolves the account's
 * primary key from Sos.Cuenta by number, type and company, and fails with a validation error if
 * none matches. It then looks up the boleto by code within the tenant and takes one of three
 * paths: insert when absent, update by Id when live, and no write when the row is flagged deleted.
 * All of this runs on one opened connection, repeats up to three times when a duplicate primary
 * key is reported, and closes the connection in a finally block.
 */
using System;
using System.Data;
using System.Data.Common;
using Abp.Dependency;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// Restricted to the tenant side, which matches Upsert's requirement that tenantId has a value.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosAlycBoletoCaptureOnlyDataService : DataServices, ITransientDependency
    {
        /// <summary>
        /// Sets the localization source, so the L() call for the missing-account error resolves its
        /// key from the Sos source.
        /// </summary>
        public SosAlycBoletoCaptureOnlyDataService()
        {
            LocalizationSourceName = "Sos";
        }

        /// <summary>
        /// model supplies column values by name, while executionId and data are not read here.
        /// tenantId is checked just below, and userId must also have a value because both write
        /// paths read userId.Value for the audit columns.
        /// </summary>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            ThrowHelper.EnsureTenantId(tenantId);

            // The timestamp is taken once before the loop, so every retry writes the same
            // CreationTime or LastModificationTime.
            var creationTime = Clock.Now.Truncate();
            // This is the attempt budget, decremented at the top of each pass. With a duplicate
            // key on every pass, the counter goes 2, then 1, then 0, and the third failure is
            // rethrown.
            var remainingIntents = 3;
            try
            {
                var sqlServerApi = GetSqlServerApi(tenantId);
                try
                {
                    // The connection is opened once, outside the retry loop. Each attempt reuses
                    // it, and the finally below closes it whether the loop breaks or throws.
                    sqlServerApi.OpenConnection();
                    do
                    {
                        remainingIntents--;
                        try
                        {
                            // The lookup keys are reread on each attempt, and missing values fall
                            // back to null or 0. CodigoBoleto alone falls back to an empty string,
                            // so its Length can size the parameter below.
                            string cuentaNumero = model.GetValueOrDefault<string>("CuentaNumero");
                            long cuentaTipoId = model.GetValueOrDefault<long>("CuentaTipoId");
                            int cuentaEmpresaId = model.GetValueOrDefault<int>("CuentaEmpresaId");
                            string codigoBoleto = model.GetValueOrDefault<string>("CodigoBoleto") ?? "";

                            long cuentaDbId = 0;
                            long boletoDbId = 0;
                            bool boletoIsDeleted = false;

                            // Validar CUENTA: debe existir por (NumeroCuenta, TipoCuentaId, EmpresaId)
                            using (DbCommand cmd = sqlServerApi.CreateCommand(System.Data.CommandType.Text))
                            {
                                cmd.CommandText = "SELECT [Id], [IsDeleted] FROM [Sos].[Cuenta]\r\n" +
                                                  "                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta\r\n" +
                                                  "                                                     AND [TipoCuentaId] = @p_TipoCuentaId\r\n" +
                                                  "                                                     AND [EmpresaId] = @p_EmpresaId\r\n" +
                                                  "                                                     AND [TenantId] = @p_TenantId";
                                // The parameter Size is the value's length, so cuentaNumero must
                                // be non-null at this point.
                                cmd.Parameters.Add(new SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = cuentaNumero, Size = cuentaNumero.Length });
                                cmd.Parameters.Add(new SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = cuentaTipoId });
                                cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = cuentaEmpresaId });
                                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                using (IDataReader reader = sqlServerApi.ExecuteReader(cmd))
                                {
                                    // Only the first matching row is used. With no row, the
                                    // ValidationException escapes the retry loop unchanged through
                                    // the ValidationException catch.
                                    if (reader.Read())
                                    {
                                        cuentaDbId = reader.GetInt64(0);
                                        reader.GetBoolean(1);
                                    }
                                    else
                                    {
                                        throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", new object[] { cuentaNumero, cuentaTipoId, cuentaEmpresaId }));
                                    }
                                }
                            }

                            // Buscar BOLETO por CodigoBoleto, sin validar Cuenta/Empresa
                            using (DbCommand cmd = sqlServerApi.CreateCommand(System.Data.CommandType.Text))
                            {
                                // The boleto is matched by code and tenant only. A code already
                                // saved under another account or company is therefore updated and
                                // repointed to the account resolved above.
                                cmd.CommandText = "SELECT [Id], [IsDeleted] FROM [Sos].[AlycBoleto]\r\n" +
                                                  "                                                   WHERE [CodigoBoleto] = @p_CodigoBoleto\r\n" +
                                                  "                                                     AND [TenantId] = @p_TenantId";
                                cmd.Parameters.Add(new SqlParameter("@p_CodigoBoleto", SqlDbType.NVarChar) { Value = codigoBoleto, Size = codigoBoleto.Length });
                                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                using (IDataReader reader = sqlServerApi.ExecuteReader(cmd))
                                {
                                    // With no row, boletoDbId stays at 0, which selects the insert
                                    // path.
                                    if (reader.Read())
                                    {
                                        boletoDbId = reader.GetInt64(0);
                                        boletoIsDeleted = reader.GetBoolean(1);
                                    }
                                }
                            }

                            // A row that exists but is flagged IsDeleted matches neither branch,
                            // so the method reaches the break without writing.
                            if (boletoDbId == 0)
                            {
                                // Insert
                                InsertStatement statement = new InsertStatement(new DatabaseObject("Sos", "AlycBoleto"));
                                // The insert takes CodigoBoleto straight from the model, not from
                                // the empty-string fallback used for the lookup.
                                statement.Columns.Add(new SetColumn("CodigoBoleto", DataType.NVarChar, model["CodigoBoleto"]));
                                statement.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));
                                // The boleto's own EmpresaId comes from the model's EmpresaId
                                // column. CuentaEmpresaId served only to find the account.
                                statement.Columns.Add(new SetColumn("EmpresaId", DataType.Int, model["EmpresaId"]));
                                // The account Id is resolved by the lookup above, not read from
                                // the model.
                                statement.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, cuentaDbId)); // Primary key de la cuenta, resuelto
                                statement.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, model["ProductoId"]));
                                statement.Columns.Add(new SetColumn("AgenteUserId", DataType.BigInt, model["AgenteUserId"]));
                                statement.Columns.Add(new SetColumn("Bruto", DataType.Money, model["Bruto"]));
                                statement.Columns.Add(new SetColumn("Neto", DataType.Money, model["Neto"]));
                                statement.Columns.Add(new SetColumn("Precio", DataType.Money, model["Precio"]));
                                statement.Columns.Add(new SetColumn("Cantidad", DataType.Int, model["Cantidad"]));
                                statement.Columns.Add(new SetColumn("FechaConcertacion", DataType.DateTime, model["FechaConcertacion"]));
                                statement.Columns.Add(new SetColumn("FechaLiquidacion", DataType.DateTime, model["FechaLiquidacion"]));
                                // The optional amount and percentage columns are added only when
                                // the model carries them. Otherwise they are left out of the
                                // statement entirely.
                                if (model.HasColumn("ImporteDerechoBolsa"))
                                    statement.Columns.Add(new SetColumn("ImporteDerechoBolsa", DataType.Money, model["ImporteDerechoBolsa"]));
                                if (model.HasColumn("ImporteDerechoMercado"))
                                    statement.Columns.Add(new SetColumn("ImporteDerechoMercado", DataType.Money, model["ImporteDerechoMercado"]));
                                if (model.HasColumn("PorcentajeArancel"))
                                    statement.Columns.Add(new SetColumn("PorcentajeArancel", DataType.Int, model["PorcentajeArancel"]));
                                if (model.HasColumn("PorcentajeDerechoBolsa"))
                                    statement.Columns.Add(new SetColumn("PorcentajeDerechoBolsa", DataType.Int, model["PorcentajeDerechoBolsa"]));
                                if (model.HasColumn("PorcentajeDerechoMercado"))
                                    statement.Columns.Add(new SetColumn("PorcentajeDerechoMercado", DataType.Int, model["PorcentajeDerechoMercado"]));
                                statement.Columns.Add(new SetColumn("InstrumentoAbrev", DataType.NVarChar, model["InstrumentoAbrev"]));
                                statement.Columns.Add(new SetColumn("InstrumentoCodigo", DataType.NVarChar, model["InstrumentoCodigo"]));
                                // Flags are stored as 1 or 0, and a missing value reads as false,
                                // giving 0.
                                statement.Columns.Add(new SetColumn("AlPortador", DataType.Boolean, model.GetValueOrDefault<bool>("AlPortador") ? 1 : 0));
                                statement.Columns.Add(new SetColumn("NominativoEndosable", DataType.Boolean, model.GetValueOrDefault<bool>("NominativoEndosable") ? 1 : 0));

                                // Audit columns
                                statement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                                // A new row starts not deleted, with creation audit taken from the
                                // shared timestamp and the caller's userId.
                                statement.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, 0));
                                statement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, creationTime));
                                statement.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));

                                // If executing this insert raises DuplicatedPrimaryKeyException,
                                // the next pass reruns both lookups. Once it finds the row, that
                                // pass takes the update path instead.
                                using (DbCommand command = sqlServerApi.InsertCmdBuilder.BuildCommand(statement))
                                {
                                    Logger.WriteCommand(command, "Inserting boleto...");
                                    sqlServerApi.ExecuteNonQuery(command);
                                }
                            }
                            else if (!boletoIsDeleted)
                            {
                                // Update
                                UpdateStatement statement = new UpdateStatement(new DatabaseObject("Sos", "AlycBoleto"));
                                // CodigoBoleto is not set here because it is the match key and
                                // already holds that value.
                                statement.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));
                                statement.Columns.Add(new SetColumn("EmpresaId", DataType.Int, model["EmpresaId"]));
                                statement.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, cuentaDbId));
                                statement.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, model["ProductoId"]));
                                statement.Columns.Add(new SetColumn("AgenteUserId", DataType.BigInt, model["AgenteUserId"]));
                                statement.Columns.Add(new SetColumn("Bruto", DataType.Money, model["Bruto"]));
                                statement.Columns.Add(new SetColumn("Neto", DataType.Money, model["Neto"]));
                                statement.Columns.Add(new SetColumn("Precio", DataType.Money, model["Precio"]));
                                statement.Columns.Add(new SetColumn("Cantidad", DataType.Int, model["Cantidad"]));
                                statement.Columns.Add(new SetColumn("FechaConcertacion", DataType.DateTime, model["FechaConcertacion"]));
                                statement.Columns.Add(new SetColumn("FechaLiquidacion", DataType.DateTime, model["FechaLiquidacion"]));
                                // On update, optional columns absent from the model are left out,
                                // so their stored values stay unchanged.
                                if (model.HasColumn("ImporteDerechoBolsa"))
                                    statement.Columns.Add(new SetColumn("ImporteDerechoBolsa", DataType.Money, model["ImporteDerechoBolsa"]));
                                if (model.HasColumn("ImporteDerechoMercado"))
                                    statement.Columns.Add(new SetColumn("ImporteDerechoMercado", DataType.Money, model["ImporteDerechoMercado"]));
                                if (model.HasColumn("PorcentajeArancel"))
                                    statement.Columns.Add(new SetColumn("PorcentajeArancel", DataType.Int, model["PorcentajeArancel"]));
                                if (model.HasColumn("PorcentajeDerechoBolsa"))
                                    statement.Columns.Add(new SetColumn("PorcentajeDerechoBolsa", DataType.Int, model["PorcentajeDerechoBolsa"]));
                                if (model.HasColumn("PorcentajeDerechoMercado"))
                                    statement.Columns.Add(new SetColumn("PorcentajeDerechoMercado", DataType.Int, model["PorcentajeDerechoMercado"]));
                                statement.Columns.Add(new SetColumn("InstrumentoAbrev", DataType.NVarChar, model["InstrumentoAbrev"]));
                                statement.Columns.Add(new SetColumn("InstrumentoCodigo", DataType.NVarChar, model["InstrumentoCodigo"]));
                                statement.Columns.Add(new SetColumn("AlPortador", DataType.Boolean, model.GetValueOrDefault<bool>("AlPortador") ? 1 : 0));
                                statement.Columns.Add(new SetColumn("NominativoEndosable", DataType.Boolean, model.GetValueOrDefault<bool>("NominativoEndosable") ? 1 : 0));

                                // Audit columns
                                statement.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime, creationTime));
                                statement.Columns.Add(new SetColumn("LastModifierUserId", DataType.BigInt, userId.Value));

                                // WHERE Id = boletoDbId
                                statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equal, boletoDbId, true, false)));

                                using (DbCommand command = sqlServerApi.UpdateCmdBuilder.BuildCommand(statement))
                                {
                                    Logger.WriteCommand(command, "Updating boleto...");
                                    sqlServerApi.ExecuteNonQuery(command);
                                }
                            }

                            // The break is reached after a write or after the skipped deleted-row
                            // case, and it ends the retry loop.
                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation failures are not retried and pass out as they are, and
                            // the outer handler does not wrap them.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            // Only a duplicate key uses up another attempt. On the last attempt
                            // the error is logged and rethrown.
                            if (remainingIntents == 0)
                            {
                                Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                                throw;
                            }
                            Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException ex)
                        {
                            // Every other failure is logged once and rethrown at once, with no
                            // retry.
                            Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                            throw;
                        }
                    } while (remainingIntents > 0);
                }
                finally
                {
                    sqlServerApi.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException from any step is first logged by the inner general
                // catch. After the connection closes, it resurfaces here as a ValidationException
                // with the same message.
                throw new ValidationException(ex.Message);
            }
        }
    }
}
