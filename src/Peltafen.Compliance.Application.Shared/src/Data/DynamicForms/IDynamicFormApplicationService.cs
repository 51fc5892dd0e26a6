/*
 * Declares delete, edit-load, load and save operations over dynamic form configurations. Loading
 * goes by entity name; the other operations take an editor or edit input object.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data.DynamicForms
{
    // <summary>
    // Application service to administrate the Dynamic Form Configuration
    // </summary>
    public interface IDynamicFormApplicationService : IApplicationService, ITransientDependency
    {
        Task DeleteDynamicFormConfig(DynamicFormConfigEditorInput input);

        Task<DynamicFormConfigEditDto> GetDynamicFormConfigForEdit(DynamicFormConfigEditorInput input);

        Task<DynamicFormConfigDto> LoadDynamicFormConfiguration(string entityName);
        Task SaveDynamicFormConfig(DynamicFormConfigEditInput input);
    }
}
