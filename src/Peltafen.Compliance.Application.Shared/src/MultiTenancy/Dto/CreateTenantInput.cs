/*
 * Gathers what a new tenant needs in one flat input: names, its first admin's identity and
 * password, an optional connection string and edition, subscription and trial state, and the
 * company's legal, fiscal and contact fields. It holds no logic; every member is a plain settable
 * property.
 */
using System;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// A tenant to create with its admin user and company data, optionally copied from a
    /// tenant template.
    /// </summary>
    public class CreateTenantInput
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public string AdminName { get; set; }

        public string AdminSurname { get; set; }

        public string AdminEmailAddress { get; set; }

        public string AdminPassword { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Plain bools read false when the caller omits them, so by default no forced password
        /// change and no activation mail are asked for.
        /// </summary>
        public bool ShouldChangePasswordOnNextLogin { get; set; }

        public bool SendActivationEmail { get; set; }

        /// <summary>
        /// Nullable, so a tenant may be created with no edition.
        /// </summary>
        public int? EditionId { get; set; }

        public bool IsActive { get; set; }

        public DateTime? SubscriptionEndDateUtc { get; set; }

        public bool IsInTrialPeriod { get; set; }

        /// <summary>
        /// Null when the tenant is not built from a template.
        /// </summary>
        public int? TenantTemplateId { get; set; }

        public string RazonSocial { get; set; }

        public string Domicilio { get; set; }

        public string Pais { get; set; }

        public string Provincia { get; set; }

        public string Ciudad { get; set; }

        public string Comuna { get; set; }

        public string CodigoPostal { get; set; }

        public string Telefono { get; set; }

        public string Mail { get; set; }

        public string Web { get; set; }

        public string Sector { get; set; }

        public string Moneda { get; set; }

        public string DomicilioFiscal { get; set; }

        public string DocumentoFiscal { get; set; }

        public string CondicionIva { get; set; }

        /// <summary>
        /// Like EsPep below, a non-nullable bool, so an omitted value reads false.
        /// </summary>
        public bool GranContribuyente { get; set; }

        public string ContactoNombre { get; set; }

        public string ContactoApellido { get; set; }

        public string ContactoMail { get; set; }

        public string ContactoCargo { get; set; }

        public bool EsPep { get; set; }
    }
}
