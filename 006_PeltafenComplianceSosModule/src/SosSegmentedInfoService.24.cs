using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using Abp;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DtoModels.Sos;
using Peltafen.Compliance.Data.DtoModels.Dashboard;
using Peltafen.Compliance.Data.Infos;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
    }
}
