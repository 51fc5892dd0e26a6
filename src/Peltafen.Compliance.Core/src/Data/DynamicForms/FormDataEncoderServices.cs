using System.Collections.Generic;
using Abp.Dependency;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public interface IFormDataEncoderServices
    {
        void Encode(DynFormData data, List<DynFormDataControl> values);
    }

    /// <summary>
    /// Writes form values into a stored form data: the values and the entity name of the form
    /// they are filled in, so that the data reads as the form's version it names (EntityName,
    /// Version).
    /// </summary>
    public class FormDataEncoderServices : IFormDataEncoderServices, ITransientDependency
    {
        private readonly IRepository<DynamicFormConfig, long> _dynamicFormConfigRepository;

        public FormDataEncoderServices(IRepository<DynamicFormConfig, long> dynamicFormConfigRepository)
        {
            _dynamicFormConfigRepository = dynamicFormConfigRepository;
        }

        public void Encode(DynFormData data, List<DynFormDataControl> values)
        {
            var form = data.DynForm ?? _dynamicFormConfigRepository.FirstOrDefault(data.DynFormId);
            data.EntityName = form?.EntityName;
            data.Controls = values ?? new List<DynFormDataControl>();
        }
    }
}
