/*
 * Inserts or updates one descriptive row for a tenant with direct SQL on a connection taken from
 * GetSqlServerApi. The row is looked up by PartitionKey, Description and TenantId. It is inserted
 * when missing and has Description and RiskLevel rewritten when present and not deleted. A row
 * flagged deleted is left unchanged. A duplicate primary key error causes the whole
 * lookup-and-write to be retried, up to three attempts in all; other errors are logged and
 * rethrown. The connection is opened once for all attempts and closed in a finally block.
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

namespace Peltafen.Compliance.Commons
{
  /// <summary>
  /// Restricts this service to the tenant side of multi-tenancy; the method also rejects a missing
  /// tenant id at run time.
  /// </summary>
  [MultiTenancySide(MultiTenancySides.Tenant)]
  public class DescriptiveDataServices : DataServices, ITransientDependency
  {
    /// <inheritdoc />
    public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
    {
      // A null model is rejected before any connection is opened.
      if (model == null) throw new ArgumentNullException(nameof(model));

      ThrowHelper.EnsureTenantId(tenantId);

      var now = Clock.Now.Truncate();

      // Attempt budget: each pass of the do/while loop uses one, giving at most three tries.
      var replicas = 3;

      try
      {
        var sqlapi = GetSqlServerApi(tenantId);
        try
        {
          sqlapi.OpenConnection();

          do
          {
            // Decremented before the attempt, so after the first failure replicas is 2, after the
            // second 1, and the third duplicate-key failure sees 0 and rethrows.
            replicas--;

            try
            {
              // Datos del descriptivo.
              var partitionKey = model.GetValueOrDefault<string>("PartitionKey") ?? "";
              // Missing values become empty strings, so the parameters below always get a non-null
              // value and a valid Size.
              var description = model.GetValueOrDefault<string>("Description") ?? "";
              var riskLevel = model.GetValueOrDefault<int>("RiskLevel");

              // Determinar la existencia del descriptivo.
              var id = 0L;
              var isDeleted = false;
              using (var cmd = sqlapi.CreateCommand(CommandType.Text))
              {
                cmd.CommandText = "SELECT [Id], [IsDeleted], [RiskLevel] FROM [Commons].[Descriptive]\r\n                                                   WHERE [PartitionKey] = @p_PartitionKey\r\n                                                     AND [Description] = @p_Description\r\n                                                     AND [TenantId] = @p_TenantId";

                // Each parameter's Size is set to the length of its value, for example 5 for
                // "Grupo".
                cmd.Parameters.Add(new SqlParameter("@p_PartitionKey", SqlDbType.NVarChar) { Value = partitionKey, Size = partitionKey.Length });
                cmd.Parameters.Add(new SqlParameter("@p_Description", SqlDbType.NVarChar) { Value = description, Size = description.Length });
                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                using (var reader = sqlapi.ExecuteReader(cmd))
                {
                  // Only the first matching row is read; if none is found id stays 0, which the
                  // next branch treats as "not found".
                  if (reader.Read())
                  {
                    id = reader.GetInt64(0);
                    isDeleted = reader.GetBoolean(1);
                    reader.GetInt32(2);
                  }
                }
              }

              if (id == 0)
              {
                var sqlStmt = new InsertStatement(new DatabaseObject("Commons", "Descriptive"));

                sqlStmt.Columns.Add(new SetColumn("PartitionKey", DataType.String, partitionKey));
                sqlStmt.Columns.Add(new SetColumn("Description", DataType.String, description));
                sqlStmt.Columns.Add(new SetColumn("RiskLevel", DataType.Int32, riskLevel));
                sqlStmt.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                // New rows always start as not deleted.
                sqlStmt.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, false));

                // Insertar un nuevo registro.
                DbCommand cmd;
                using (cmd = sqlapi.InsertCmdBuilder.BuildCommand(sqlStmt))
                {
                  Logger.WriteCommand(cmd, "Inserting descriptive...", Abp.Logging.LogSeverity.Debug);
                  sqlapi.ExecuteNonQuery(cmd);
                }
              }
              else if (!isDeleted)
              {
                // Modificar el nombre del descriptivo.
                var sqlStmt = new UpdateStatement(new DatabaseObject("Commons", "Descriptive"));

                // Only Description and RiskLevel change; the row is targeted by its Id, so
                // PartitionKey and TenantId stay as they are.
                sqlStmt.Columns.Add(new SetColumn("Description", DataType.String, description));
                sqlStmt.Columns.Add(new SetColumn("RiskLevel", DataType.Int32, riskLevel));
                sqlStmt.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.Int64), ComparisonOperator.EQ, id, true)));

                // Actualizar el registro.
                DbCommand cmd;
                using (cmd = sqlapi.UpdateCmdBuilder.BuildCommand(sqlStmt))
                {
                  Logger.WriteCommand(cmd, "Updating descriptive...", Abp.Logging.LogSeverity.Debug);
                  sqlapi.ExecuteNonQuery(cmd);
                }
              }
              // Leaves the retry loop after a successful insert, a successful update, or a skipped
              // deleted row.
              break;
            }
            // Validation error.
            catch (ValidationException) { throw; }
            // Duplicate primary keys.
            catch (DuplicatedPrimaryKeyException ex)
            {
              // A duplicate key is retried only while attempts remain; once they are used up it is
              // logged as an error and rethrown.
              if(replicas == 0)
              {
                Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);

                throw;
              }
              else
              {
                Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
              }
            }
            // Data Access error.
            catch (DataAccessException ex)
            {
              Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);

              throw;
            }
            // Whatever.
            catch (Exception ex)
            {
              Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);

              throw;
            }
          }
          while (replicas > 0);
        }
        finally
        {
          // Runs whether the upsert succeeds or throws, including after the final rethrown
          // duplicate-key error.
          sqlapi.CloseConnection();
        }
      }
      // En caso de no existir una cadena de conexión.
      catch (NotSupportedException ex)
      {
        // Reported to callers as a validation error carrying the original message, not as a plain
        // failure.
        throw new ValidationException(ex.Message);
      }
    }
  }
}
