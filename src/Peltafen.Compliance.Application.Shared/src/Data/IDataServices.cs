/*
 * Contract for upserting one data model for a tenant and a user, both nullable, with an execution
 * id and a data string.
 */
namespace Peltafen.Compliance.Data
{
    public interface IDataServices
    {
        void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data);
    }
}
