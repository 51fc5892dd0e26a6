// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: the service members those pieces read.
using System.Collections.Generic;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Segmentation;
using ValueType = Peltafen.Compliance.SosModule.Segmentation.ValueType;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService
    {
        // The occurrence window bounds and the segment id: nothing sets them, they keep their defaults.
        private long send;
        private long send1;
        private long send2;
        private string sendDate;
        private long sendDate1;
        private long sendDate2;
        private long Id;

        /// <summary>
        /// The converter to each value type.
        /// </summary>
        private static readonly Dictionary<ValueType, ValueConverter> DataToSegmentConvertions = new()
        {
            [ValueType.String] = new ValueConverter(ValueType.String),
            [ValueType.Int] = new ValueConverter(ValueType.Int),
            [ValueType.Long] = new ValueConverter(ValueType.Long),
            [ValueType.Decimal] = new ValueConverter(ValueType.Decimal),
            [ValueType.DateTime] = new ValueConverter(ValueType.DateTime),
            [ValueType.Bool] = new ValueConverter(ValueType.Bool),
        };

        /// <summary>
        /// The default value of each value type.
        /// </summary>
        private static readonly Dictionary<ValueType, object> _valueDictionary = new()
        {
            [ValueType.String] = "",
            [ValueType.Int] = 0,
            [ValueType.Long] = 0L,
            [ValueType.Decimal] = 0m,
            [ValueType.DateTime] = System.DateTime.MinValue,
            [ValueType.Bool] = false,
        };

        private ComplianceDbContext _dbContext => DbContextProvider.GetDbContext();

        private InfoServiceManagerRepository _infoSvcMgrRepo => new InfoServiceManagerRepository(_dbContext);

        /// <summary>
        /// Creates contexts of their own, with the current context's options.
        /// </summary>
        private IDbContextFactory<ComplianceDbContext> ContextFactory => new SegmentContextFactory(_dbContext);

        private SegmentCommandRepository CommandRepository() => new SegmentCommandRepository(ContextFactory.CreateDbContext());

        private static TransactionScope CommandRepositoryWithTransactionScope() => new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled);

        /// <summary>
        /// The parameters of the row INSERT SosSegmentedRepository.AddRowToDataSet gives.
        /// </summary>
        private List<object> CreateQuestionMarkObjectFromSQL(Dictionary<string, object> row) => SosSegmentedRepository.RowParameters(Id, row);
    }
}
