/*
 * Bundles a batch control's editable configuration with the option lists the edit form offers:
 * search configurations, segments, source kinds and workflows.
 */
using System;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlConfigEditDto
    {
        public BatchControlConfigEditInput Configuration { get; set; }
        
        SearchConfigurationOption[] _searchConfigurations;
        public SearchConfigurationOption[] SearchConfigurations
        {
            // Reading the list never yields null: the first read of an unset field stores an empty
            // array and returns it.
            get => _searchConfigurations ??= Array.Empty<SearchConfigurationOption>();
            set => _searchConfigurations = value;
        }

        Segment[] _segments;
        public Segment[] Segments
        {
            get => _segments ??= Array.Empty<Segment>();
            set => _segments = value;
        }

        HostSourceKindDto[] _sourceKinds;
        public HostSourceKindDto[] SourceKinds
        {
            // Unlike the other lists, this getter uses ?? without assignment, so the field stays
            // null and each read returns the empty array.
            get => _sourceKinds ?? Array.Empty<HostSourceKindDto>();
            set => _sourceKinds = value;
        }

        WorkflowDefinitionDto[] _workflows;
        public WorkflowDefinitionDto[] Workflows
        {
            get => _workflows ??= Array.Empty<WorkflowDefinitionDto>();
            set => _workflows = value;
        }
    }
}
