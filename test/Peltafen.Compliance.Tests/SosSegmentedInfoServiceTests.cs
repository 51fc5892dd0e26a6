/*
 * Checks the rule builder's view of the Sos segmented info service over HTTP. The host admin gives
 * the Default tenant the Sos features, and a Sos.TipoOperacion descriptive is inserted through the
 * repository. The test then reads, with the tenant token, the data set list, the build-step
 * options of the Cva accumulator column and the value options of an Alyc column.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Commons;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Sos segmented info service through the rule builder (RuleSetBuilder), as the Default
    /// tenant's admin with the Sos features on: its data sets, the build steps of an accumulator
    /// column and the pick list of an operation column. Running a rule reaches SegmentService's
    /// SQL Server connection, so it is not tried here.
    /// </summary>
    [Collection("Host")]
    public class SosSegmentedInfoServiceTests
    {
        private const string Api = "/api/services/app/RuleSetBuilder/";
        private readonly ComplianceHostFixture _host;

        public SosSegmentedInfoServiceTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Rule_builder_lists_the_Sos_data_sets_their_accumulator_steps_and_column_options()
        {
            // An empty tenant name logs in as the host admin, who turns features on for the
            // tenant.
            var hostAdmin = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            var tenantId = await _host.TenantIdAsync(token);
            await _host.EnableFeaturesAsync(tenantId, hostAdmin, SosTestSetup.Features);

            // A unique description, so its presence below can only come from this insert.
            var description = "Transferencia " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            // The insert runs in a unit of work scoped to the tenant and is committed before the
            // HTTP calls read it.
            using (var uow = uowManager.Begin())
            {
                using (uowManager.Current.SetTenantId(tenantId))
                {
                    await _host.Services.GetRequiredService<IRepository<Descriptive, long>>().InsertAsync(new Descriptive { TenantId = tenantId, PartitionKey = "Sos.TipoOperacion", Description = description });
                }

                await uow.CompleteAsync();
            }

            var dataSets = (JArray)(await _host.PostAsync(Api + "GetDataSets", new { segmentedInfoServiceNames = new[] { "SosSegmentedInfoService" } }, token))["result"];
            // The exact set of the service's data set names, sorted ordinally so the comparison
            // doesn't depend on the order returned.
            Assert.Equal(
                new[] { "Sos.Alyc.Operacion", "Sos.Banking.Operacion", "Sos.Concesionarios.Operacion", "Sos.CuentaPerson", "Sos.Customer", "Sos.Cva.Operacion", "Sos.Psp.Operacion", "Sos.Sgr.Operacion" },
                dataSets.Select(x => (string)x["name"]).OrderBy(x => x, StringComparer.Ordinal));
            var acumulator = dataSets.Single(x => (string)x["name"] == "Sos.Cva.Operacion")["columns"].Single(x => (string)x["columnName"] == "Sos.Cva.Operacion.Acumulator");
            Assert.Equal(5, acumulator["buildSteps"].Count());

            // The last of the five steps, counting from 0; its options are expected to be exactly
            // P and R, in that order.
            var offsetTypes = await _host.GetAsync(Api + "GetDataSetColumnBuildStepOptions?serviceName=SosSegmentedInfoService&dataSetName=Sos.Cva.Operacion&dataSetColumnName=Sos.Cva.Operacion.Acumulator&step=4", token);
            Assert.Equal(new[] { "P", "R" }, offsetTypes["result"].Select(x => (string)x["value"]));

            var tiposOperacion = await _host.GetAsync(Api + "GetDataSetColumnValueOptions?serviceName=SosSegmentedInfoService&dataSetName=Sos.Alyc.Operacion&dataSetColumnName=OperacionTipoId", token);
            // The Alyc operation type column offers the Sos.TipoOperacion descriptives, including
            // the one inserted above.
            Assert.Contains(description, tiposOperacion["result"].Select(x => (string)x["name"]));
        }
    }
}
