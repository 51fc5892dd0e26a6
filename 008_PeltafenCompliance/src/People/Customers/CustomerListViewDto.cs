namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A row of the customer list view.
    /// </summary>
    public class CustomerListViewDto
    {
    }
}
