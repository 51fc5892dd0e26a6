namespace Peltafen.Compliance.Data.DynamicForms
{
    public static class DynamicFormConsts
    {
        /// <summary>
        /// The program's own entities that carry a dynamic form; each has a localized display name
        /// (DynForm.SystemEntity.{name} in the "Data" source).
        /// </summary>
        public static readonly string[] SystemEntities = { "People.Customer", "People.Supplier" };
    }
}
