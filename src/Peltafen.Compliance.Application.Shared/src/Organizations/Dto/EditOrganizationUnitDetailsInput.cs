namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// The details of an organization unit: description, mail, leader, level, and the company
    /// and branch it stands for.
    /// </summary>
    public class EditOrganizationUnitDetailsInput
    {
        public long OrganizationUnitId { get; set; }

        public string Description { get; set; }

        public string Mail { get; set; }

        public long? Leader_UserId { get; set; }

        public long? LevelId { get; set; }

        public int? EmpresaId { get; set; }

        public int? SucursalId { get; set; }
    }
}
