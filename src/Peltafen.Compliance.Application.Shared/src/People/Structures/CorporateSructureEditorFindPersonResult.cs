namespace Peltafen.Compliance.People.Structures
{
    public class CorporateSructureEditorFindPersonResult
    {
        /// <summary>
        /// IsPersonDataEditable tells the editor whether it may change this person's fields.
        /// </summary>
        public PersonDto2 Person { get; set; }

        /// <summary>
        /// False if the person type is <code>PersonType.Supplier</code>.
        /// </summary>
        public bool IsPersonDataEditable { get; set; }
    }
}
