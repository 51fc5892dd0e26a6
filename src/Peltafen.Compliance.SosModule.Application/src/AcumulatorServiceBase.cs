/*
 * Base for services that recompute stored accumulators. Subclasses implement the two abstract
 * recompute methods and call RecomputeAndStoreAcumulator for each accumulator. That method reads
 * the filter values out of the accumulator's colon-separated Id and builds one parameterized
 * aggregate query over a table in the Sos schema. It writes the count, signed total, max, min and
 * averages back to the tracked accumulator row, then saves it, or deletes it when nothing matched.
 * Both properties must be assigned before use, and the context must have an open transaction,
 * because the command joins it.
 */
using Abp;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
  [MultiTenancySide(MultiTenancySides.Host)]
  public abstract class AcumulatorServiceBase : AbpServiceBase, IAcumulatorService
  {
    private IDbContextProvider<ComplianceDbContext> _dbContextProvider;

    private IRepository<SosAcumulator, string> _acumulatorRepository;

    /// <summary>
    /// Setter-injected dependency. Reading it before it is assigned throws AbpException instead of
    /// returning null.
    /// </summary>
    public IDbContextProvider<ComplianceDbContext> DbContextProvider
    {
      get
      {
        if (_dbContextProvider == null)
          throw new AbpException("Must set DbContextProvider before use it.");

        return _dbContextProvider;
      }

      set { _dbContextProvider = value; }
    }

    public IRepository<SosAcumulator, string> AcumulatorRepository
    {
      get
      {
        if (_acumulatorRepository == null)
          throw new AbpException("Must set AcumulatorRepository before use it.");

        return _acumulatorRepository;
      }

      set { _acumulatorRepository = value; }
    }

    public abstract Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id);

    public abstract Task RecomputeRegisteredAcumulatorsAsync(int? tenantId);

    /// <summary>
    /// Parses an Id part into the CLR type for its column. Only the four integer types and the two
    /// string types yield a value. Blank or unparsable input and every other type give null, which
    /// the caller sends as DBNull. For example, Int32 with "abc" becomes DBNull, and an equality
    /// test against NULL matches no rows.
    /// </summary>
    private static object ConvertToDataType(DataType dataType, string value)
    {
      if (!string.IsNullOrWhiteSpace(value))
      {
        switch (dataType)
        {
          case DataType.Int64:
            if (long.TryParse(value, out var r64))
              return r64;
            break;

          case DataType.Int32:
            if (int.TryParse(value, out var r32))
              return r32;
            break;

          case DataType.Int16:
            if (short.TryParse(value, out var r16))
              return r16;
            break;

          case DataType.String16:
          case DataType.AnsiString:
            return value;

          case DataType.UInt8:
            if (byte.TryParse(value, out var r8))
              return r8;
            break;

          case DataType.Binary:
          case DataType.Boolean:
          case DataType.DblText:
          case DataType.DateTime:
          case DataType.Decimal:
          case DataType.Float64:
          case DataType.String8:
            break;
        }
      }

      return null;
    }

    /// <summary>
    /// Any DataType not listed falls back to NVarChar.
    /// </summary>
    private static SqlDbType ConvertToSqlDbType(DataType dataType)
    {
      switch (dataType)
      {
        case DataType.Int64: return SqlDbType.BigInt;
        case DataType.Binary: return SqlDbType.VarBinary;
        case DataType.Boolean: return SqlDbType.Bit;
        case DataType.DblText: return SqlDbType.Text;
        case DataType.DateTime: return SqlDbType.DateTime2;
        case DataType.Decimal: return SqlDbType.Decimal;
        case DataType.Float64: return SqlDbType.Float;
        case DataType.Int32: return SqlDbType.Int;
        case DataType.String8: return SqlDbType.NText;
        case DataType.String16: return SqlDbType.NVarChar;
        case DataType.Int16: return SqlDbType.SmallInt;
        case DataType.AnsiString: return SqlDbType.VarChar;
        case DataType.UInt8: return SqlDbType.TinyInt;
      }

      return SqlDbType.NVarChar;
    }

    protected void RecomputeAndStoreAcumulator(int? tenantId, string tableName, SosAcumulator acum)
    {
      ThrowHelper.EnsureTenantId(tenantId);

      if (string.IsNullOrWhiteSpace(tableName))
        throw new ArgumentException("Argument tableName cannot be null or empty.");

      if (acum == null)
        throw new ArgumentNullException(nameof(acum));

      // The Id holds one part for each configured column, then the person id unless SkipPersonId
      // is set, then three more parts. For two columns with a person id, that is 2 + 1 + 3 = 6
      // parts. Parts 0 and 1 feed the column filters, and part 2 is the person id.
      string[] accumulatorValues = acum.Id.Split(':');
      SosAcumulatorColumn[] columns = acum.AcumulatorConfiguration.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
      SosAcumulatorConfigurationOpType[] opTypes = acum.AcumulatorConfiguration.SerializedOpTypes.DeserializeFromJson<SosAcumulatorConfigurationOpType[]>();
      int acc = columns.Length + (acum.AcumulatorConfiguration.SkipPersonId ? 0 : 1) + 3;

      // On a part-count mismatch the row is left untouched and only an error is logged.
      if (accumulatorValues.Length != acc)
      {
        Logger.Error($"Invalid acumulator Id: '{acum.Id}', part count missmatch, skipped!");
        return;
      }

      // SQL Parameters, SqlParameter name
      string paramName;
      int col = 0;
      var sb = new StringBuilder(1024);
      var parameters = new List<SqlParameter>(32);
      var opCase = new StringBuilder(1024);

      // SQL Select Operation label
      opCase.Append("case [OperacionTipoId]");
      // Builds a CASE that signs each amount by its operation type. For example, an Outgoing op
      // type 5 adds "when 5 then [MontoMonedaLocal] * -1". Unlisted types count as 0 in the sum.
      foreach (SosAcumulatorConfigurationOpType op in opTypes)
      {
        string signal = op.Operation == SosAcumuladorOperationType.Outgoing ? " * -1" : "";
        opCase.Append($" when {op.OpTypeId} then [MontoMonedaLocal]{signal}");
      }

      opCase.Append(" else 0 end");

      // SQL Core
      sb.Append("select count(1)\n");
      sb.Append($"     , sum({opCase})\n");
      sb.Append($"     , max([MontoMonedaLocal])\n");
      sb.Append($"     , min([MontoMonedaLocal])\n");
      // The table name goes inside brackets with any ']' doubled, so it stays a single identifier.
      sb.Append($"  from [Sos].[{tableName.Replace("]", "]]")}]\n");

      // The running col counter gives every parameter a distinct name across the whole statement.
      paramName = $"@p_tenantId_{col++}";
      sb.Append($" where [TenantId] = {paramName}\n");
      parameters.Add(new SqlParameter(paramName, SqlDbType.Int) { Value = tenantId.Value });

      paramName = $"@p_skipBusinessRules0_{col++}";
      sb.Append($"   and [SkipBusinessRules0] = {paramName}\n");
      parameters.Add(new SqlParameter(paramName, SqlDbType.Bit) { Value = 0 });

      // The period filter includes both StartOfPeriod and EndOfPeriod.
      paramName = $"@p_startOfPeriod_{col++}";
      sb.Append($"   and [FechaOperacion] >= {paramName}\n");
      parameters.Add(new SqlParameter(paramName, SqlDbType.DateTime2) { Value = acum.StartOfPeriod });

      paramName = $"@p_endOfPeriod_{col++}";
      sb.Append($"   and [FechaOperacion] <= {paramName}\n");
      parameters.Add(new SqlParameter(paramName, SqlDbType.DateTime2) { Value = acum.EndOfPeriod });

      // Column i takes its value from Id part i, so the order of SerializedColumns must match the
      // order of the Id parts.
      for (int i = 0; i < columns.Length; i++)
      {
        paramName = $"@p_column_{col++}";
        sb.Append($"   and [{columns[i].ColumnName?.Replace("]", "]]")}] = {paramName}\n");
        parameters.Add(new SqlParameter(paramName, ConvertToSqlDbType(columns[i].DataType)) { Value = ConvertToDataType(columns[i].DataType, accumulatorValues[i]) ?? DBNull.Value });
      }

      if (!acum.AcumulatorConfiguration.SkipPersonId)
      {
        paramName = $"@p_personId_{col++}";
        sb.Append($"   and [PersonId] = {paramName}\n");
        // The person id is the part right after the column values. Convert.ToInt64 throws if that
        // part is not numeric.
        parameters.Add(new SqlParameter(paramName, SqlDbType.BigInt) { Value = Convert.ToInt64(accumulatorValues[columns.Length]) });
      }

      sb.Append("   and\n   (\n");
      // firstParam starts as whitespace only, so the check below is true after the first op type.
      // Every later condition is then prefixed with "or".
      string firstParam = "          ";

      foreach (SosAcumulatorConfigurationOpType op in opTypes)
      {
        paramName = $"@p_operacionTipoId_{col++}";
        sb.Append(firstParam);
        sb.Append($"[OperacionTipoId] = {paramName}\n");
        parameters.Add(new SqlParameter(paramName, SqlDbType.BigInt) { Value = op.OpTypeId });

        // Reemplaza el firstParam, despues de la primera itereación
        if (string.IsNullOrWhiteSpace(firstParam))
          firstParam = "       or ";
      }

      sb.Append("   )");

      if (Logger.IsDebugEnabled)
      {
        var debug = new StringBuilder("RecomputeAndStoreAcumulator - Executing SQL\n", 1024);
        debug.AppendLine(sb.ToString());
        foreach (var p in parameters)
          debug.AppendLine($"  ParameterName = {p.ParameterName} {p.SqlDbType} = {p.Value} ;");
        Logger.Debug(debug.ToString());
      }

      // Actualiza el accumulador
      ComplianceDbContext cntx = DbContextProvider.GetDbContext();
      // The row is loaded tracked from the same context, so the assignments below are picked up by
      // SaveChanges.
      SosAcumulator target = cntx.SosAcumulator.FirstOrDefault(x => x.Id == acum.Id);
      if (target == null)
        throw new InvalidOperationException($"Acummulator {acum.Id} not found.");

      using (var cmd = cntx.Database.GetDbConnection().CreateCommand())
      {
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sb.ToString();
        cmd.Transaction = cntx.Database.CurrentTransaction.GetDbTransaction();

        foreach (var p in parameters)
          cmd.Parameters.Add(p);

        // An aggregate query without GROUP BY yields one row. SUM, MAX and MIN are NULL when no
        // rows match, and they are stored as 0.
        using (var dr = cmd.ExecuteReader())
        {
          if (dr.Read())
          {
            target.Count = dr.IsDBNull(0) ? 0 : Convert.ToInt64(dr.GetValue(0));
            target.Total = dr.IsDBNull(1) ? 0 : Convert.ToDecimal(dr.GetValue(1));
            target.Maximum = dr.IsDBNull(2) ? 0 : Convert.ToDecimal(dr.GetValue(2));
            target.Minimum = dr.IsDBNull(3) ? 0 : Convert.ToDecimal(dr.GetValue(3));
            if (target.Count > 0)
            {
              // Average divides by the count, while AnualAverage always divides the total by 12.
              // For example, a total of 1200 over 4 rows gives an Average of 300 and an
              // AnualAverage of 100.
              target.Average = target.Total / Convert.ToDecimal(target.Count);
              target.AnualAverage = target.Total / 12;
            }
            else
            {
              target.Average = 0;
              target.AnualAverage = 0;
            }
          }
        }
      }

      // An accumulator with no matching operations is deleted, not kept with zeros.
      if (target.Count == 0)
        cntx.SosAcumulator.Remove(target);
      else
        cntx.SosAcumulator.Update(target);

      cntx.SaveChanges();
    }
  }
}
