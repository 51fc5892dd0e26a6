using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data.Builders
{
    /// <summary>
    /// One layer of a segment: builds the segment of the builder's data set for the builder's
    /// conditions (the first layer gets null) or extends the segment the layers below built.
    /// </summary>
    public delegate Task<Segment> SegmentLayer(SegmentBuilder builder, Segment segment);

    /// <summary>
    /// Builds the segment of a data set for a rule run on one person: its layers, in the order
    /// given, over the conditions applied (tenant, person, rule).
    /// </summary>
    public sealed class SegmentBuilder
    {
        private readonly List<SegmentLayer> _layers = new List<SegmentLayer>();

        private SegmentBuilder(DataSet dataSet, int? tenantId)
        {
            DataSet = dataSet ?? throw new ArgumentNullException(nameof(dataSet));
            TenantId = tenantId;
        }

        public static SegmentBuilder New(DataSet dataSet, int? tenantId)
        {
            return new SegmentBuilder(dataSet, tenantId);
        }

        public DataSet DataSet { get; }

        public int? TenantId { get; private set; }

        public long PersonId { get; private set; }

        public Rule Rule { get; private set; }

        public SegmentBuilder WithSegmentLayers(params SegmentLayer[] layers)
        {
            _layers.AddRange(layers);
            return this;
        }

        public SegmentBuilder WithConditions(int? tenantId, long personId, Rule rule)
        {
            TenantId = tenantId;
            PersonId = personId;
            Rule = rule ?? throw new ArgumentNullException(nameof(rule));
            return this;
        }

        public async Task<Segment> BuildAsync()
        {
            if (_layers.Count == 0 || Rule == null)
            {
                throw new InvalidOperationException($"The segment of data set '{DataSet.Name}' needs its layers and the rule's conditions.");
            }

            Segment segment = null;
            foreach (var layer in _layers)
            {
                segment = await layer(this, segment);
            }
            return segment;
        }
    }
}
