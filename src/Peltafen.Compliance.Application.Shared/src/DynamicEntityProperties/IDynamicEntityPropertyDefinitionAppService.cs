/*
 * Lists the allowed input type names and all entity names as plain strings.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.DynamicEntityProperties
{
    public interface IDynamicEntityPropertyDefinitionAppService
    {
        List<string> GetAllAllowedInputTypeNames();

        List<string> GetAllEntities();
    }
}
