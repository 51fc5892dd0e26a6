/*
 * Carries the figures of one Ldi evaluation as read-only values and writes them to the log as a
 * single information line. A caller builds an EvalCounterPoint, which reads its stopwatch once at
 * construction, and then passes it to LogCounter. LogCounter puts the operation name in front of
 * the JSON form of every public property.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Castle.Core.Logging;

namespace Peltafen.Compliance.Diagnostics
{
    /// <summary>
    /// The figures of one Ldi API evaluation, written to the log by <see cref="EvalCounterLoggerExtensions.LogCounter"/>.
    /// </summary>
    public class EvalCounterPoint
    {
        /// <summary>
        /// Only reads the stopwatch and never starts or stops it. A stopwatch that is still running
        /// keeps counting, while this point keeps the value taken now.
        /// </summary>
        public EvalCounterPoint(
            Stopwatch stopWatch,
            string operationName,
            string points,
            long evaluationId,
            int tenantID,
            string scanRefNumber,
            long? userID,
            string internalRefNumber,
            string evalName,
            int evalSize,
            int resultCount,
            int potentialCount,
            long? processingTime,
            DateTime datePerformed,
            string countryOfOriginName,
            string vesselName,
            string portOfShipment,
            string portOfDischarge,
            DateTime? departureDate,
            DateTime? arrivalDate,
            int evalTotal,
            int evalCleared,
            int evalPotentialMatch,
            int evalMatch,
            long executionTime)
        {
            // A null stopwatch gives a null ElapsedMilliseconds instead of an exception, and that
            // value is written as null in the JSON.
            ElapsedMilliseconds = stopWatch?.ElapsedMilliseconds;
            OperationName = operationName;
            Points = points;
            EvaluationId = evaluationId;
            TenantId = tenantID;
            ScanRefNumber = scanRefNumber;
            UserId = userID;
            InternalRefNumber = internalRefNumber;
            EvalName = evalName;
            EvalSize = evalSize;
            ResultCount = resultCount;
            PotentialCount = potentialCount;
            ProcessingTime = processingTime;
            DatePerformed = datePerformed;
            CountryOfOriginName = countryOfOriginName;
            VesselName = vesselName;
            PortOfShipment = portOfShipment;
            PortOfDischarge = portOfDischarge;
            DepartureDate = departureDate;
            ArrivalDate = arrivalDate;
            EvalTotal = evalTotal;
            EvalCleared = evalCleared;
            EvalPotentialMatch = evalPotentialMatch;
            EvalMatch = evalMatch;
            ExecutionTime = executionTime;
        }

        /// <summary>
        /// Every property is public and get-only. System.Text.Json with default options writes each
        /// one under its own name, null values included, so adding a property here adds it to the
        /// log line.
        /// </summary>
        public long? ElapsedMilliseconds { get; }
        public string OperationName { get; }
        public string Points { get; }
        public long EvaluationId { get; }
        public int TenantId { get; }
        public string ScanRefNumber { get; }
        public long? UserId { get; }
        public string InternalRefNumber { get; }
        public string EvalName { get; }
        public int EvalSize { get; }
        public int ResultCount { get; }
        public int PotentialCount { get; }
        public long? ProcessingTime { get; }
        public DateTime DatePerformed { get; }
        public string CountryOfOriginName { get; }
        public string VesselName { get; }
        public string PortOfShipment { get; }
        public string PortOfDischarge { get; }
        public DateTime? DepartureDate { get; }
        public DateTime? ArrivalDate { get; }
        public int EvalTotal { get; }
        public int EvalCleared { get; }
        public int EvalPotentialMatch { get; }
        public int EvalMatch { get; }
        public long ExecutionTime { get; }
    }

    /// <summary>
    /// Lets callers write logger.LogCounter(point) on a Castle logger.
    /// </summary>
    public static class EvalCounterLoggerExtensions
    {
        /// <summary>
        /// Writes the counter point as one information line: its operation name and its figures as JSON.
        /// </summary>
        public static void LogCounter(this ILogger logger, EvalCounterPoint args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // The operation name appears twice: in front of the JSON and again inside it, for
            // example Evaluate {"ElapsedMilliseconds":12,"OperationName":"Evaluate",...}. A null
            // logger fails here with a NullReferenceException, after the args check has passed.
            logger.Info($"{args.OperationName} {JsonSerializer.Serialize(args)}");
        }
    }
}
