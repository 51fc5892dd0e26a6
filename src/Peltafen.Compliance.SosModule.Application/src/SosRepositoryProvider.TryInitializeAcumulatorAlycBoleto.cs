/*
 * Builds the column descriptions of two Repository objects over the Sos schema: one for the
 * Acumulator table and one for the AlycBoleto table. Both methods follow the same try pattern.
 * Each builds a Repository in one object initializer, with table and column names as fixed strings
 * and the visible captions taken from L. It then returns true with the result in the out
 * parameter, or false with null if anything throws while building. Neither method reads or changes
 * shared state, so they can be called in any order and as often as needed.
 */
using Abp.Dependency;
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Describes the accumulator table. Its Name "SosAcumulatorInternal" differs from its Alias
        /// "SosAcumulator", so lookups by Name and by Alias use different strings. No column sets
        /// KeyPosition here. Six columns are internal and six are shown; every one of the twelve is
        /// mandatory.
        /// </summary>
        private Boolean TryInitialize_SosAcumulator(out Repository repository)
        {
            // Assigned in both the try and the catch branch, so it is definitely set before the
            // single return.
            Boolean result;
            // The try spans the whole initializer, including every L call and every column
            // constructor. An exception from any of them becomes a false result instead of
            // reaching the caller.
            try
            {
                Repository prototype;

                // With an object initializer, properties are set after the constructor runs. If
                // one setter or L call throws, prototype is never assigned, and nothing half built
                // escapes.
                prototype = new Repository()
                {
                    Name = "SosAcumulatorInternal",
                    DisplayName = L("SosAcumulator.Caption"),
                    Alias = "SosAcumulator",
                    Schema = "Sos",
                    TableOrViewName = "Acumulator",
                    Categories = @"",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = DataType.String, IsInternal = true, CharacterLength = 2048, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Integer, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "AcumulatorId", ColumnName = "AcumulatorId", DataType = DataType.Int64, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "PeriodKind", ColumnName = "PeriodKind", DataType = DataType.String, IsInternal = true, CharacterLength = 1, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "StartOfPeriod", ColumnName = "StartOfPeriod", DataType = DataType.DateTime, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "EndOfPeriod", ColumnName = "EndOfPeriod", DataType = DataType.DateTime, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.Count.Caption"), ColumnName = "Count", DataType = DataType.Int64, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.Total.Caption"), ColumnName = "Total", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.Average.Caption"), ColumnName = "Average", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.AnualAverage.Caption"), ColumnName = "AnualAverage", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.Maximum.Caption"), ColumnName = "Maximum", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAcumulator.Minimum.Caption"), ColumnName = "Minimum", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                    },
                };

                // Assigned only after the full object and all its columns exist, so a true result
                // always comes with a complete Repository.
                repository = prototype;
                result = true;
            }
            catch
            {
                // An out parameter must be assigned on every path, so the failure branch sets null
                // to go with false.
                repository = null;
                result = false;
            }

            // Callers should check the Boolean before using the out value, because on failure that
            // value is null.
            return result;
        }

        /// <summary>
        /// Describes the AlycBoleto table. Here Name and Alias are the same string. The key is made
        /// of two columns: CodigoBoleto at KeyPosition 1 and TenantId at KeyPosition 2. Id is
        /// internal but has no KeyPosition. The columns fall into three groups: the shown business
        /// fields, then the optional fee fields, then internal audit columns at the end.
        /// </summary>
        private Boolean TryInitialize_SosAlycBoleto(out Repository repository)
        {
            // Same assign-in-both-branches pattern as the accumulator method, so the compiler sees
            // result set on every path.
            Boolean result;
            try
            {
                Repository prototype;

                // The columns are listed in order, so a column added to the initializer takes its
                // place by where it is inserted.
                prototype = new Repository()
                {
                    Name = "SosAlycBoleto",
                    DisplayName = L("SosAlycBoleto.Caption"),
                    Alias = "SosAlycBoleto",
                    Schema = "Sos",
                    TableOrViewName = "AlycBoleto",
                    Categories = @"",
                    Columns = new RepositoryColumnCollection
                    {

                        new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = DataType.Int64, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Integer, IsInternal = true, KeyPosition = 2, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.CodigoBoleto.Caption"), ColumnName = "CodigoBoleto", DataType = DataType.String, KeyPosition = 1, CharacterLength = 128, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.FechaInformacion.Caption"), ColumnName = "FechaInformacion", DataType = DataType.DateTime, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.EmpresaId.Caption"), ColumnName = "EmpresaId", DataType = DataType.Integer, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.CuentaId.Caption"), ColumnName = "CuentaId", DataType = DataType.Int64, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.ProductoId.Caption"), ColumnName = "ProductoId", DataType = DataType.Int64, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.AgenteUserId.Caption"), ColumnName = "AgenteUserId", DataType = DataType.Int64, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.Bruto.Caption"), ColumnName = "Bruto", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.Neto.Caption"), ColumnName = "Neto", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.Precio.Caption"), ColumnName = "Precio", DataType = DataType.Decimal, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.Cantidad.Caption"), ColumnName = "Cantidad", DataType = DataType.Integer, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.FechaConcertacion.Caption"), ColumnName = "FechaConcertacion", DataType = DataType.DateTime, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.FechaLiquidacion.Caption"), ColumnName = "FechaLiquidacion", DataType = DataType.DateTime, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.ImporteDerechoBolsa.Caption"), ColumnName = "ImporteDerechoBolsa", DataType = DataType.Decimal, IsNullable = true } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.ImporteDerechoMercado.Caption"), ColumnName = "ImporteDerechoMercado", DataType = DataType.Decimal, IsNullable = true } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.PorcentajeArancel.Caption"), ColumnName = "PorcentajeArancel", DataType = DataType.Integer, IsNullable = true } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.PorcentajeDerechoBolsa.Caption"), ColumnName = "PorcentajeDerechoBolsa", DataType = DataType.Integer, IsNullable = true } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.PorcentajeDerechoMercado.Caption"), ColumnName = "PorcentajeDerechoMercado", DataType = DataType.Integer, IsNullable = true } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.InstrumentoAbrev.Caption"), ColumnName = "InstrumentoAbrev", DataType = DataType.String, CharacterLength = 30, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.InstrumentoCodigo.Caption"), ColumnName = "InstrumentoCodigo", DataType = DataType.String, CharacterLength = 128, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.AlPortador.Caption"), ColumnName = "AlPortador", DataType = DataType.Boolean, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = L("SosAlycBoleto.NominativoEndosable.Caption"), ColumnName = "NominativoEndosable", DataType = DataType.Boolean, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = DataType.DateTime, IsInternal = true, Validation = new ValidationProperties() { Mandatory = true } } ,
                        new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = DataType.Int64, IsInternal = true, IsNullable = true } ,
                        new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true } ,
                        new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = DataType.Int64, IsInternal = true, IsNullable = true } ,
                        new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.Boolean, IsInternal = true } ,
                        new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = DataType.Int64, IsInternal = true, IsNullable = true } ,
                        new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true } ,
                    },
                };

                // Handed out only once the whole column list has been built, the same as in the
                // accumulator method.
                repository = prototype;
                result = true;
            }
            catch
            {
                // On any exception the caller gets null and false. The exception itself is
                // swallowed and not logged here.
                repository = null;
                result = false;
            }

            // The caller sees only success or failure, so the cause of a failure is not available
            // from this return value.
            return result;
        }
    }
}
