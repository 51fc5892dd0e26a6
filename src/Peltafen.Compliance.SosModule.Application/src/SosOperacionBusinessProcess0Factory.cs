/*
 * Maps a SosBusinesses value to its concrete operation business process and resolves it from the
 * ABP IoC container. Each call gets a new resolution carrying the caller's tenant, user, execution
 * id and business. Assurance and unmatched values throw instead of returning an object.
 */
using Abp.Dependency;
using System;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;

namespace Peltafen.Compliance.SosModule
{
    internal static class SosOperacionBusinessProcess0Factory
    {
        /// <summary>
        /// The nullable tenantId and userId are passed through unchanged, so a null reaches the
        /// resolved constructor as null.
        /// </summary>
        public static ISosOperacionBusinessProcess0 Resolve(SosBusinesses business, int? tenantId, long? userId, string executionId)
        {
            switch (business)
            {
                case SosBusinesses.Alyc:
                    // The anonymous object's property names supply constructor arguments by name,
                    // so renaming a local here breaks resolution.
                    return IocManager.Instance.Resolve<SosAlycOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });
                case SosBusinesses.Assurance:
                    // Assurance is a defined business but fails here with its own name as the
                    // message.
                    throw new NotImplementedException(nameof(SosBusinesses.Assurance));
                case SosBusinesses.Banking:
                    return IocManager.Instance.Resolve<SosBankingOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });
                case SosBusinesses.Concesionarios:
                    return IocManager.Instance.Resolve<SosConcesionariosOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });
                case SosBusinesses.Psp:
                    return IocManager.Instance.Resolve<SosPspOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });
                case SosBusinesses.Sgr:
                    return IocManager.Instance.Resolve<SosSgrOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });
                case SosBusinesses.Cva:
                    return IocManager.Instance.Resolve<SosCvaOperacionBusinessProcess0>(
                                new { tenantId, userId, executionId, business });

            }

            // Reached by any value without a case, such as an integer cast to SosBusinesses.
            throw new InvalidOperationException("Business not supported!");
        }
    }
}
