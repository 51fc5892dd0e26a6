/*
 * Builds a one-row member segment for one person by querying a data set through the info service
 * repository, filtered by person id and a day-count function, with a fixed set of stored procedure
 * parameters. Returned columns not already in the data set are swapped for new DataSetColumn
 * copies bound to that data set. The first row is then appended and the segment closed. An empty
 * result returns the segment without closing it.
 */
namespace Peltafen.Compliance.SosModule
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Threading.Tasks;
	using Abp.Dependency;
	using Microsoft.Data.SqlClient;
	using Peltafen.Compliance.Data.InfoServices;
	using Peltafen.Compliance.Data.Query;
	using Peltafen.Compliance.Data.Rules;
	using Peltafen.Compliance.Data.Segments;
	using Peltafen.Compliance.Data;
	using DataSet = Peltafen.Compliance.Data.InfoServices.DataSet;
	using Rule = Peltafen.Compliance.Data.Rules.Rule;
	using Peltafen.Compliance.SosModule.Segmentation;
	using DatabaseObject = Peltafen.Compliance.SosModule.Segmentation.DatabaseObject;
	using DataSetColumn = Peltafen.Compliance.SosModule.Segmentation.DataSetColumn;
	using OpCode = Peltafen.Compliance.SosModule.Segmentation.ConditionOperator;
	using SearchCondition = Peltafen.Compliance.SosModule.Segmentation.SearchCondition;
	using Segment = Peltafen.Compliance.SosModule.Segmentation.Segment;

	/// <summary>
	/// This class harnesses member info in an in memory segment build from a data set and rule filters.
	/// </summary>
	public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
	{
		/// <summary>
		/// Builds a member segment from a stored procedure.
		/// </summary>
		public async Task<Segment> BuildFromStoredProc(DataSet dataSet, Rule rule, int? tenantId, long personId)
		{
			var segment = new Segment(dataSet, rule);
			var searchCondition = new SearchCondition()
			{
				LeftOperand = new DatabaseObject("person_id", DataType.BigInt),
				Operator = OpCode.Equals,
				RightOperand = personId,
			};

			// Both predicates travel on one stack, so the days condition, pushed second, sits on
			// top.
			var filterStack = new Stack<SearchCondition>();
			filterStack.Push(searchCondition);

			// Keeps only rows whose function value is zero or more.
			var daysCondition = new SearchCondition()
			{
				LeftOperand = new FunctionCall("days_since_first_check_or_start", DataType.Integer),
				Operator = OpCode.GreaterThanOrEqual,
				RightOperand = 0,
			};

			filterStack.Push(daysCondition);

			// Most parameter values are constants; only the poll date (current UTC time) and the
			// paged id (a fresh GUID string) change from call to call.
			var nParameters = new DatabaseObject("@n_parameters", DataType.VarChar, 1000) { AssignedValue = "ALL" };
			var parmValues = new DatabaseObject("@parm_values", DataType.VarChar, 50) { AssignedValue = "0" };
			var pollDate = new DatabaseObject("@poll_date", DataType.DateTime) { AssignedValue = DateTime.UtcNow };
			var agg = new DatabaseObject("@agg", DataType.VarChar, 10) { AssignedValue = "ALL" };
			var execOptions = new DatabaseObject("@exec_options", DataType.Integer) { AssignedValue = 0 };
			var pagedId = new DatabaseObject("@paged_id", DataType.VarChar, 32) { AssignedValue = Guid.NewGuid().ToString() };
            var logicalAgg = new DatabaseObject("@logical_agg", DataType.VarChar, 3) { AssignedValue = "AND" };
            var sqlParms = new List<DatabaseObject> { nParameters, parmValues, pollDate, agg, execOptions, pagedId, logicalAgg };

			var result = await _infoSvcMgrRepo.GetDataSetValuesAsync(
				dataset: dataSet,
				predicates: filterStack,
				recordLimit: 0,
				aggregateClass: AggregateClass.Total,
				excludeUndecided: false,
				tenantId: tenantId,
				sortColumnIndex: 1,
				asc: true,
				isLtv: false,
				sqlParms: sqlParms);

			// A null result, no rows or no columns all return the segment as created, with no row
			// and CloseSegment not called.
			if (result == null || result.Length == 0 || result.Columns.Count == 0)
				return segment;

			// Only the first row is used; any further rows are ignored.
			var row = result.Rows[0];

			// ToList takes a copy, so the loop can remove and add columns on result.Columns while
			// iterating over it.
			foreach (DataSetColumn column in result.Columns.Cast<DataSetColumn>().ToList())
			{
				if (!dataSet.Columns.Contains(column))
				{
					var derCol = new DataSetColumn(column.Name, column.DisplayName, column.DataType, false, false);
					derCol.DataSet = dataSet;
					result.Columns.Remove(column);
					result.Columns.Add(derCol);
				}
			}

			segment.AppendRow(row);
			// Closing follows the single append, so the segment holds exactly this one row.
			segment.CloseSegment();

			return segment;
		}
	}
}
