/*
 * Declares helpers that turn a dynamic form configuration into query columns, data-set columns,
 * repository columns and option lists, and that read, merge and view serialized form data. A
 * configuration is identified by tenant and entity name, and optionally by version. Most
 * operations come in pairs: one takes an already-loaded DynamicFormConfigDto, the other takes
 * tenantId and entityName instead. Several are also offered in both synchronous and asynchronous
 * forms.
 */
using Abp;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public interface IDynamicFormHelpers
    {
        /// <summary>
        /// The default column holding serialized form data is "SerializedDynFormData". A caller
        /// that stores the data under another column must pass that name.
        /// </summary>
        void AddControlsAsColumns(
            DynamicFormConfigDto configuration, 
            DatabaseObject databaseObject, 
            Segment segment, 
            string dynamicFormDataColumnName = "SerializedDynFormData",
            bool useControlLabelAsColumnAlias = false,
            bool FieldsAsInformacionAdicional = false
            );

        /// <summary>
        /// Both bool flags default to false. Because these are optional parameters, callers that
        /// skip them get the defaults compiled in at their own call site.
        /// </summary>
        void AddControlsAsColumns(
            DynamicFormConfigDto configuration,
            DataSet dataSet,
            bool notForRiskMatrixConcept = false,
            bool notForRuleBuilding = false
            );

        void AddControlsAsColumns(
            DynamicFormConfigDto configuration,
            Repository repository
            );

        /// <summary>
        /// Uses the same defaults as the configuration-taking overload but has no
        /// FieldsAsInformacionAdicional parameter. Callers that need that flag must load the
        /// configuration first and use the other overload.
        /// </summary>
        void AddControlsAsColumns(
            int tenantId,
            string entityName,
            DatabaseObject databaseObject,
            Segment segment,
            string dynamicFormDataColumnName = "SerializedDynFormData",
            bool useControlLabelAsColumnAlias = false
            );

        void AddControlsAsColumns(
            int tenantId,
            string entityName,
            DataSet dataSet,
            bool notForRiskMatrixConcept = false,
            bool notForRuleBuilding = false
            );

        void AddControlsAsColumns(
            int tenantId,
            string entityName,
            Repository repository
            );

        void AddControlsOptions(
            int tenantId,
            string entityName,
            List<RepositoryColumnOptions> repositoryColumnOptions
            );

        Task<FormView> CreateViewAsync(
            int tenantId, 
            string entityName, 
            string serializedData
            );

        DynFormControl FindControl(
            DynamicFormConfigDto configuration,
            string controlName
            );

        List<DynFormControl> FlatControls(
            int tenantId,
            string entityName
            );

        Task<List<DynFormControl>> FlatControlsAsync(
            int tenantId,
            string entityName
            );

        DynamicFormConfigDto GetConfiguration(
            int tenantId,
            string entityName
            );

        /// <summary>
        /// Takes an explicit version. The two-argument overload takes none, so which version it
        /// returns is up to the implementation.
        /// </summary>
        DynamicFormConfigDto GetConfiguration(
            int tenantId,
            string entityName,
            int version
            );

        DynamicFormConfigDto[] GetConfigurations(
            int tenantId, 
            string entityName
            );

        DynamicFormConfigDto[] GetConfigurations(
            int tenantId
            );

        Task<DynamicFormConfigDto[]> GetConfigurationsAsync(
            int tenantId, 
            string entityName
            );

        Task<DynamicFormConfigDto[]> GetConfigurationsAsync(
            int tenantId
            );

        NameValue[] GetOptions(
            int tenantId,
            string entityName,
            string controlName
            );

        /// <summary>
        /// LoadDynamicFormDataAsync and CreateViewAsync take the same tenant, entity and
        /// serialized-data triple. One returns DynFormData, the other a FormView.
        /// </summary>
        Task<DynFormData> LoadDynamicFormDataAsync(
            int tenantId,
            string entityName,
            string serializedData
            );

        DynFormData MergeDynamicFormData(
            DynamicFormConfigDto config,
            string currentData, 
            IDataModel model
            );
        DynFormData MergeDynamicFormData(
            int tenantId,
            string entityName,
            string currentData,
            IDataModel model
            );

        void SetInUse(
            int tenantId,
            string entityName
            );

        Task SetInUseAsync(
            int tenantId,
            string entityName
            );
    }
}
