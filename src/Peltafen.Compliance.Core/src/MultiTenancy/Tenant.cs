using System;
using Abp.MultiTenancy;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.MultiTenancy
{
    /// <summary>
    /// A subscriber: its subscription, its company and tax data and its contact person.
    /// </summary>
    public class Tenant : AbpTenant<User>
    {
        public virtual DateTime? SubscriptionEndDateUtc { get; set; }

        public virtual bool IsInTrialPeriod { get; set; }

        /// <summary>
        /// A template tenant is only a source to copy new tenants from.
        /// </summary>
        public virtual bool IsTemplate { get; set; }

        /// <summary>
        /// The subscription's usage cap of the screening API.
        /// </summary>
        public virtual int? Cap { get; set; }

        public virtual string RazonSocial { get; set; }

        public virtual string Domicilio { get; set; }

        public virtual string Pais { get; set; }

        public virtual string Provincia { get; set; }

        public virtual string Ciudad { get; set; }

        public virtual string Comuna { get; set; }

        public virtual string CodigoPostal { get; set; }

        public virtual string Telefono { get; set; }

        public virtual string Mail { get; set; }

        public virtual string Web { get; set; }

        public virtual string Sector { get; set; }

        public virtual string Moneda { get; set; }

        public virtual string DomicilioFiscal { get; set; }

        public virtual string DocumentoFiscal { get; set; }

        public virtual string CondicionIva { get; set; }

        public virtual bool GranContribuyente { get; set; }

        public virtual string ContactoNombre { get; set; }

        public virtual string ContactoApellido { get; set; }

        public virtual string ContactoMail { get; set; }

        public virtual string ContactoCargo { get; set; }

        public virtual bool EsPep { get; set; }

        public Tenant()
        {
        }

        public Tenant(string tenancyName, string name)
            : base(tenancyName, name)
        {
        }
    }
}
