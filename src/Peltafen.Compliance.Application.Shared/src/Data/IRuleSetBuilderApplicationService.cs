/*
 * Declares the service behind a rule set builder: data sets for an input, value options and build
 * step options for a data set column, and value providers with their options.
 */
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services;
using Peltafen.Compliance.Data.Dtos;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.Data
{
    public interface IRuleSetBuilderApplicationService : IApplicationService
    {
        /// <summary>
        /// Besides the service, data set and column names, build step options take a step number
        /// and an array of selected values.
        /// </summary>
        Task<NameValue[]> GetDataSetColumnBuildStepOptions(
            string serviceName, string dataSetName, string dataSetColumnName, 
            int step, string[] selectedValues);
        /// <summary>
        /// Column value options use the same three names without a step or selection.
        /// </summary>
        Task<NameValue[]> GetDataSetColumnValueOptions(string serviceName, string dataSetName, string dataSetColumnName);

        Task<DataSet[]> GetDataSets(GetDataSetsInput input);

        /// <summary>
        /// Provider options are asked for by a provider name, which GetValueProviders lists.
        /// </summary>
        Task<NameValue[]> GetValueProviderOptions(string providerName);
        Task<NameValue[]> GetValueProviders();
    }
}
