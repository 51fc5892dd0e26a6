// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: an in-memory segment (its columns, its condition, its rows).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peltafen.Compliance.Data.Rules;
using InfoServicesDataSet = Peltafen.Compliance.Data.InfoServices.DataSet;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// An in-memory segment built from a data set: its columns, the condition its rows meet and
    /// the rows appended to it until it is closed.
    /// </summary>
    public class Segment
    {
        /// <summary>
        /// Defines the segment's columns through <paramref name="defineColumns"/> and takes as its
        /// current condition the condition on top of <paramref name="conditions"/>, converted by
        /// <paramref name="convertCondition"/>.
        /// </summary>
        public Segment(DataSet dataSet, Stack<SearchCondition> conditions, Action<Segment> defineColumns, Func<SearchCondition, SearchCondition> convertCondition)
        {
            DataSet = dataSet;
            defineColumns(this);
            if (conditions.Count > 0)
                CurrentCondition = convertCondition(conditions.Peek());
        }

        /// <summary>
        /// A segment of the data set's rows that the rule's filters select.
        /// </summary>
        public Segment(InfoServicesDataSet dataSet, Rule rule)
        {
            DataSet = dataSet;
        }

        public InfoServicesDataSet DataSet { get; }

        public SegmentColumnCollection Columns { get; } = new SegmentColumnCollection();

        public SearchCondition CurrentCondition { get; set; }

        public List<DataSetRow> Rows { get; } = new List<DataSetRow>();

        public bool IsClosed { get; private set; }

        public void AppendRow(DataSetRow row)
        {
            if (IsClosed)
                throw new InvalidOperationException("The segment is closed");
            Rows.Add(row);
        }

        public void CloseSegment()
        {
            IsClosed = true;
        }
    }

    public class SegmentColumnCollection : Collection<SegmentColumn>
    {
        /// <summary>
        /// Adds a column read from <paramref name="source"/>.
        /// </summary>
        public SegmentColumn Add(string name, DatabaseObject source)
        {
            var column = new SegmentColumn(name, source);
            Add(column);
            return column;
        }
    }

    /// <summary>
    /// A column of a segment: its value (once set), its default and whether it is the row identity.
    /// </summary>
    public class SegmentColumn
    {
        public SegmentColumn(string name, DatabaseObject source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; }

        public DatabaseObject Source { get; }

        public object Value { get; private set; }

        public bool HasValue { get; private set; }

        public object Default { get; private set; }

        public bool IsIdentity { get; private set; }

        /// <summary>
        /// The type of the value set, else of the default (String when neither is set).
        /// </summary>
        public ValueType ValueType => ValueTypes.Of(HasValue ? Value : Default);

        public void Set(object value)
        {
            Value = value;
            HasValue = true;
        }

        public void SetDefault(object value)
        {
            Default = value;
        }

        public void SetIdentity()
        {
            IsIdentity = true;
        }
    }
}
