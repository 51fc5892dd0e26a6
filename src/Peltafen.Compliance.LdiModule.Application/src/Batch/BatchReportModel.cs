/*
 * Carries what BatchReportService prints for one batch control: the required control
 * configuration, its last run, display names and the result counts shown in the process section.
 */
using Abp.Extensions;
using System;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.LdiModule.Batch
{
	internal class BatchReportModel
	{
		/// <summary>
		/// Only Control is checked here; a LastExecution left null makes the report print a single
		/// not-executed row and no search section.
		/// </summary>
		public BatchReportModel(BatchControlConfigDto control)
		{
			Control = control ?? throw new ArgumentNullException(nameof(control));
		}

		public BatchControlConfigDto Control { get; set; }

		public BatchControlRecordDto LastExecution { get; set; }

		public string SegmentDisplayName { get; set; }

		public string CreatorUserName { get; set; }

		public string LastRunUserName { get; set; }

		public int EvaluatedNegatives { get; set; }

		public int EvaluatedPositives { get; set; }

		public int NotEvaluated { get; set; }

		public int Posibles { get; set; }

		public int PositivesSystemResult { get; set; }
	}
}
