/*
 * Carries a person to create (Id null) or change: name, identification and its type, person kind,
 * IdTributaria, its EmpresaId, and the EmpresaTransId and SucursalTransId it is served by.
 */
namespace Peltafen.Compliance.People
{
    public class PersonEditInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Identification { get; set; }

        public long IdentificationTypeId { get; set; }

        public PersonType PersonType { get; set; }

        public string IdTributaria { get; set; }

        public int? EmpresaId { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }
    }
}
