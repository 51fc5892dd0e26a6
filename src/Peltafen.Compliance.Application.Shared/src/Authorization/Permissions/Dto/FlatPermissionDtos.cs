namespace Peltafen.Compliance.Authorization.Permissions.Dto
{
    /// <summary>
    /// A permission in a flat list.
    /// </summary>
    public class FlatPermissionDto
    {
        public string ParentName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool IsGrantedByDefault { get; set; }
    }

    /// <summary>
    /// A permission in a flat list with its depth in the tree.
    /// </summary>
    public class FlatPermissionWithLevelDto : FlatPermissionDto
    {
        public int Level { get; set; }
    }
}
