namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Changes the account officer (user) of a customer.
    /// </summary>
    public class OficialCuentaChangeEditInput
    {
        public long Id { get; set; }

        public long? OficialCuentaUserId { get; set; }
    }
}
