using System;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Clase estática que define algunos métodos de extensión al módulo
    /// </summary>
    static class SosModuleExtensions
    {
        /// <summary>
        /// Obtiene el nombre de tipo de la entidad que alberga la operación como columna
        /// </summary>
        /// <param name="business">Línea de negocio</param>
        /// <returns>Nombre del tipo</returns>
        /// <exception cref="NotImplementedException">Excepción si la línea de negocio no tiene definido un tipo de entidad asignado</exception>
        public static Type GetOperationEntityType(this SosBusinesses business)
        {
            // Each business line maps to the entity type whose table stores its operations; this
            // list must stay in step with GetOperationTableName and the configuration overload.
            switch (business)
            {
                case SosBusinesses.Alyc:
                    return typeof(SosAlycOperacion);

                case SosBusinesses.Banking:
                    return typeof(SosBankingOperacion);

                case SosBusinesses.Concesionarios:
                    return typeof(SosConcesionariosOperacion);

                case SosBusinesses.Psp:
                    return typeof(SosPspOperacion);

                case SosBusinesses.Sgr:
                    return typeof(SosSgrOperacion);

                case SosBusinesses.Cva:
                    return typeof(SosCvaOperacion);

                // Any business line not listed, including new enum members, throws instead of
                // returning a default type.
                default:
                    throw new NotImplementedException($"Business {Enum.GetName(business)} not yet implemented.");
            }
        }

        /// <summary>
        /// Obtiene el nombre de la tabla que alberga las operaciones
        /// </summary>
        /// <param name="business">Línea de negocio</param>
        /// <returns>Nombre de la tabla</returns>
        /// <exception cref="NotImplementedException">Excepción si la línea de negocio no tiene definido un tipo de entidad asignado</exception>
        public static string GetOperationTableName(this SosBusinesses business)
        {
            // Names stay paired with the types in GetOperationEntityType, e.g. Banking maps to
            // SosBankingOperacion and "BankingOperacion".
            switch (business)
            {
                case SosBusinesses.Alyc:
                    return "AlycOperacion";

                case SosBusinesses.Banking:
                    return "BankingOperacion";

                case SosBusinesses.Concesionarios:
                    return "ConcesionariosOperacion";

                case SosBusinesses.Psp:
                    return "PspOperacion";

                case SosBusinesses.Sgr:
                    return "SgrOperacion";

                case SosBusinesses.Cva:
                    return "CvaOperacion";

                // An unmapped business line throws here as well, so callers never receive a null
                // table name.
                default:
                    throw new NotImplementedException($"Business {Enum.GetName(business)} not yet implemented.");
            }
        }

        /// <summary>
        /// Obtiene el nombre del tipo a partir de la configuración de captura
        /// </summary>
        /// <param name="configuration">Configuración de captura</param>
        /// <returns>Nombre del tipo</returns>
        /// <exception cref="ArgumentNullException">Excepción si el parámetro es nulo</exception>
        /// <exception cref="NotImplementedException">Excepción si la línea de negocio no tiene definido un tipo de entidad asignado</exception>
        public static Type GetOperationEntityType(this SosCaptureConfiguration configuration)
        {
            // A null configuration fails here before its Business is read.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Repeats the mapping of GetOperationEntityType(SosBusinesses) for
            // configuration.Business, so both must change together when a business line is added.
            switch (configuration.Business)
            {
                case SosBusinesses.Alyc:
                    return typeof(SosAlycOperacion);

                case SosBusinesses.Banking:
                    return typeof(SosBankingOperacion);

                case SosBusinesses.Concesionarios:
                    return typeof(SosConcesionariosOperacion);

                case SosBusinesses.Psp:
                    return typeof(SosPspOperacion);

                case SosBusinesses.Sgr:
                    return typeof(SosSgrOperacion);

                case SosBusinesses.Cva:
                    return typeof(SosCvaOperacion);

                // Same failure as the enum overload for a business line with no operation type.
                default:
                    throw new NotImplementedException($"Business {Enum.GetName(configuration.Business)} not yet implemented.");
            }
        }
    }
}
