/*
 * Builds a Segment for one data set from a rule's condition and tuples, then loads the matching
 * Information row from the database. The parsed rule condition seeds a stack, and the Segment gets
 * two callbacks: one fills six value columns from the data set's infos, and one rewrites each
 * search node into Equals, Or, LessThanOrEqual, Not and And/Or forms over the Info column. Each
 * rule tuple then appends a bound to the segment's current condition, using the partial class's
 * send and sendDate members. Finally the Information row for the data set's InformationId is
 * fetched, and its six fields are converted and written into a DataSetRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using System.Threading.Tasks;
using Hangfire;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.SosModule.Segmentation;
using DataSet = Peltafen.Compliance.SosModule.Segmentation.DataSet;
using DatabaseObject = Peltafen.Compliance.SosModule.Segmentation.DatabaseObject;
using SearchCondition = Peltafen.Compliance.SosModule.Segmentation.SearchCondition;
using Segment = Peltafen.Compliance.SosModule.Segmentation.Segment;
using ValueType = Peltafen.Compliance.SosModule.Segmentation.ValueType;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {

        /// <summary>
        /// Every tuple subtype must be one of the four handled below, and the data set needs an
        /// info flagged IsClientDataRequired whenever its Information row is found; otherwise
        /// ApplicationException is thrown. A malformed node that reaches the converter callback
        /// also throws ApplicationException. personId only chooses which infos are read for the
        /// database fetch.
        /// </summary>
        async Task<Segment> CreateSegmentAsync(DataSet dataSet, int? tenantId, Rule rule, long personId)
        {
            var segmentationManager = new SegmentationManager();
            SearchCondition searchCondition = segmentationManager.ParseSosCondition(rule.Condition);

            // The stack starts with only the parsed root. The converter callback unwinds it down
            // to and including the node it is given, so that node must be on the stack, or
            // Stack.Peek throws InvalidOperationException once the stack is empty.
            Stack<SearchCondition> stack = new Stack<SearchCondition>();
            stack.Push(searchCondition);

            // These are captured by the column builder and passed to Columns.Add; nothing in this
            // method assigns them.
            DatabaseObject informationIdDatabaseObject = null;
            DatabaseObject senderIdDatabaseObject = null;
            DatabaseObject payerIdDatabaseObject = null;
            DatabaseObject receiverIdDatabaseObject = null;
            DatabaseObject transactionIdDatabaseObject = null;
            DatabaseObject senderCCDatabaseObject = null;
            DatabaseObject receiverCCDatabaseObject = null;

            var segment = new Segment(dataSet, stack, db =>
            {
                // InformationId is the identity column with a default of 0, and it takes no value
                // from the infos loop below.
                var informationIdColumn = db.Columns.Add("InformationId", informationIdDatabaseObject);

                informationIdColumn.SetDefault(0);
                informationIdColumn.SetIdentity();

                var senderIdColumn = db.Columns.Add("SenderId", senderIdDatabaseObject);
                var payerIdColumn = db.Columns.Add("PayerId", payerIdDatabaseObject);
                var receiverIdColumn = db.Columns.Add("ReceiverId", receiverIdDatabaseObject);
                var transactionIdColumn = db.Columns.Add("TransactionId", transactionIdDatabaseObject);
                var senderCCColumn = db.Columns.Add("SenderCC", senderCCDatabaseObject);
                var receiverCCColumn = db.Columns.Add("ReceiverCC", receiverCCDatabaseObject);

                foreach (var info in dataSet.Infos)
                {
                    // Each info's AppValue is converted with the converter registered for its
                    // ValueType; a failed conversion stores an empty string instead of skipping
                    // the info.
                    if (!DataToSegmentConvertions[info.ValueType].TryConvertFrom(info.AppValue, out var value))
                        value = "";

                    // Infos whose Id matches none of these six names are ignored; if two infos
                    // share an Id, the later Set call runs last.
                    switch (info.Id)
                    {
                        case "SenderId":
                            senderIdColumn.Set(value);
                            break;
                        case "PayerId":
                            payerIdColumn.Set(value);
                            break;
                        case "ReceiverId":
                            receiverIdColumn.Set(value);
                            break;
                        case "TransactionId":
                            transactionIdColumn.Set(value);
                            break;
                        case "SenderCC":
                            senderCCColumn.Set(value);
                            break;
                        case "ReceiverCC":
                            receiverCCColumn.Set(value);
                            break;
                    }
                }

                // Defaults come from _valueDictionary keyed by each column's ValueType, and they
                // are set whether or not an info above gave the column a value.
                senderIdColumn.SetDefault(_valueDictionary[senderIdColumn.ValueType]);
                payerIdColumn.SetDefault(_valueDictionary[payerIdColumn.ValueType]);
                receiverIdColumn.SetDefault(_valueDictionary[receiverIdColumn.ValueType]);
                transactionIdColumn.SetDefault(_valueDictionary[transactionIdColumn.ValueType]);
                senderCCColumn.SetDefault(_valueDictionary[senderCCColumn.ValueType]);
                receiverCCColumn.SetDefault(_valueDictionary[receiverCCColumn.ValueType]);
            }, searchCondition =>
            {
                // Pops every node above the given one and then the node itself. For example, with
                // root, A and B pushed in that order and A passed in, B and A are removed and root
                // stays on top.
                while (stack.Peek() != searchCondition)
                    stack.Pop();
                stack.Pop();

                // Info objects are mapped through the data set, which is also given a factory for
                // a bare Info column. Column objects are pointed at the Info column and keep their
                // description, and every other type is rejected.
                DatabaseObject ConvertDatabaseObject(DatabaseObject databaseObject)
                {
                    switch (databaseObject.Type)
                    {
                        case Peltafen.Compliance.Data.Query.DatabaseObject.DbObjType.Info:
                            return dataSet.ConvertDatabaseObject(databaseObject, t => new DatabaseObject(DatabaseObject.DbObjType.Column, "Info"));
                        case Peltafen.Compliance.Data.Query.DatabaseObject.DbObjType.Column:
                            return new DatabaseObject(DatabaseObject.DbObjType.Column, "Info", databaseObject.Description);
                        default:
                            throw new ApplicationException("Invalid search condition sent");
                    }
                }

                SearchCondition searchConditionX;
                switch (searchCondition.Operator)
                {
                    case ConditionOperator.Equals:
                        // Equals needs exactly one operand on each side and nothing in Value2.
                        if (searchCondition.Value0.Count != 1 || searchCondition.Value1.Count != 1 || searchCondition.Value2.Count != 0)
                            throw new ApplicationException("Invalid search condition sent");

                        return new SearchCondition(ConvertDatabaseObject(searchCondition.Value0[0]), searchCondition.Operator, ConvertDatabaseObject(searchCondition.Value1[0]));
                    case ConditionOperator.In:
                        // In needs one field and at least one listed value. The values fold into a
                        // left-nested Or chain: for values a, b, c the result is Or(f=c, Or(f=b,
                        // f=a)), and a single value gives a plain Equals.
                        if (searchCondition.Value0.Count != 1 || searchCondition.Value1.Count == 0 || searchCondition.Value2.Count != 0)
                            throw new ApplicationException("Invalid search condition sent");

                        searchConditionX = new SearchCondition(ConditionOperator.Equals, ConvertDatabaseObject(searchCondition.Value0[0]), ConvertDatabaseObject(searchCondition.Value1[0]));

                        for (int i = 1; i < searchCondition.Value1.Count; i ++)
                        {
                            var h = searchConditionX;
                            searchConditionX = new SearchCondition(ConditionOperator.Or, new SearchCondition(ConditionOperator.Equals, ConvertDatabaseObject(searchCondition.Value0[0]), ConvertDatabaseObject(searchCondition.Value1[i])));
                            searchConditionX.Value0.Add(h);
                        }
                        return searchConditionX;
                    case ConditionOperator.Between:
                        // Between needs exactly three operands. x between 5 and 10 becomes 5 <= x,
                        // with x <= 10 appended to its Value0 as the second clause.
                        if (searchCondition.Value0.Count != 1 || searchCondition.Value1.Count != 1 || searchCondition.Value2.Count != 1)
                            throw new ApplicationException("Invalid search condition sent");

                        searchConditionX = new SearchCondition(ConditionOperator.LessThanOrEqual, ConvertDatabaseObject(searchCondition.Value1[0]), ConvertDatabaseObject(searchCondition.Value0[0]));
                        searchConditionX.Value0.Add(new SearchCondition(ConditionOperator.LessThanOrEqual, ConvertDatabaseObject(searchCondition.Value0[0]), ConvertDatabaseObject(searchCondition.Value2[0])));
                        return searchConditionX;
                    case ConditionOperator.Not:
                        // Not takes exactly one operand.
                        if (searchCondition.Value0.Count != 1 || searchCondition.Value1.Count != 0 || searchCondition.Value2.Count != 0)
                            throw new ApplicationException("Invalid search condition sent");

                        return new SearchCondition(searchCondition.Operator, ConvertDatabaseObject(searchCondition.Value0[0]));
                    case ConditionOperator.And:
                    case ConditionOperator.Or:
                        // And/Or needs at least one operand in Value0. The operands are copied as
                        // they stand into a new node with the same operator and do not pass
                        // through ConvertDatabaseObject.
                        if (searchCondition.Value0.Count == 0 || searchCondition.Value1.Count != 0 || searchCondition.Value2.Count != 0)
                            throw new ApplicationException("Invalid search condition sent");
                        searchConditionX = new SearchCondition(searchCondition.Operator, searchCondition.Value0[0]);
                        for (int i = 1; i < searchCondition.Value0.Count; i++)
                            searchConditionX.Value0.Add(searchCondition.Value0[i]);

                        return searchConditionX;
                    default:
                        throw new ApplicationException("Invalid Operator");
                }
            });

            
            // Each tuple appends one bound to Value2 of the segment's current condition. send,
            // sendDate1 and sendDate2 are members, and each SELECT_ALL or BETWEEN tuple overwrites
            // them.
            foreach (var tuple in rule.Tuples)
            {
                var searchConditionY = new SearchCondition();

                switch (tuple.OccurrenceSubtype)
                {
                    case "SELECT_ALL":
                        // Occurrence is read as an Int, or 0 if that fails, and is subtracted from
                        // send1. With send1 100 and occurrence "30", send becomes 70 and the bound
                        // is >= 70; an unreadable occurrence makes send equal send1.
                        if (!DataToSegmentConvertions[ValueType.Int].TryConvertFrom(tuple.Occurrence, out var occ))
                            occ = 0;

                        send = send1 - Convert.ToInt64(occ);
                        searchConditionY.Operator = ConditionOperator.GreaterThanOrEqual;
                        searchConditionY.Value0.Add(new DatabaseObject(DatabaseObject.DbObjType.Constant, send));
                        segment.CurrentCondition.Value2.Add(searchConditionY);
                        break;
                    case "BEFORE":
                        // BEFORE and AFTER use send1 and send2 as they are, with no occurrence
                        // applied.
                        searchConditionY.Operator = ConditionOperator.LessThanOrEqual;
                        searchConditionY.Value0.Add(new DatabaseObject(DatabaseObject.DbObjType.Constant, send1));
                        segment.CurrentCondition.Value2.Add(searchConditionY);
                        break;
                    case "AFTER":
                        searchConditionY.Operator = ConditionOperator.GreaterThanOrEqual;
                        searchConditionY.Value0.Add(new DatabaseObject(DatabaseObject.DbObjType.Constant, send2));
                        segment.CurrentCondition.Value2.Add(searchConditionY);
                        break;
                    case "BETWEEN":
                        if (!DataToSegmentConvertions[ValueType.Int].TryConvertFrom(tuple.Occurrence, out var occ2))
                            occ2 = 0;

                        // sendDate is read as day at positions 0-1, month at 3-4 and year at 6-9,
                        // so "05.03.2024" gives 20240305. A string shorter than 10 characters
                        // makes Substring throw, and non-digit characters make long.Parse throw.
                        sendDate1 = long.Parse(sendDate.Substring(6, 4) +  sendDate.Substring(3, 2) + sendDate.Substring(0, 2));
                        // The occurrence is subtracted as calendar days, so month boundaries are
                        // respected. 20240305 minus 10 days gives 20240224.
                        sendDate2 = long.Parse(DateTime.ParseExact(sendDate1.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(-Convert.ToInt64(occ2)).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                        // The single LessThanOrEqual node carries both constants, the end date
                        // first and the computed start date second.
                        searchConditionY.Operator = ConditionOperator.LessThanOrEqual;
                        searchConditionY.Value0.Add(new DatabaseObject(DatabaseObject.DbObjType.Constant, sendDate1));
                        searchConditionY.Value0.Add(new DatabaseObject(DatabaseObject.DbObjType.Constant, sendDate2));
                        segment.CurrentCondition.Value2.Add(searchConditionY);
                        break;
                    default:
                        // Any other subtype stops the whole segment build.
                        throw new ApplicationException("Invalid operator");
                }
            }

            DataSetRow dataSetRow;

            // Holds only this data set, so the loop below runs once; its value of 0 is never read.
            var dictionary = new Dictionary<DataSet, long>();
            dictionary.Add(dataSet, 0);

            // Fetches the infos that GetInfoReadMany selects for personId; the callback joins the
            // ids it receives into the IN list. Results are keyed by InformationId, so a repeated
            // id makes ToDictionary throw.
            var informations = (await _dbContext.FetchAllInformationAsync(dataSet.GetInfoReadMany(personId), informationIds => @"
SELECT [Information].ID AS InformationId, [Information].SenderId, [Information].PayerId, [Information].ReceiverId, [Information].TransactionId, [Information].SenderCC, [Information].ReceiverCC
FROM dbo.[Information]
WHERE Information.ID IN (" + string.Join(" , ", informationIds) + ")")).ToDictionary(information => information.InformationId);

            foreach (var x in dictionary)
            {
                // A data set with no InformationId looks up id 0; if no fetched row matches,
                // nothing is written.
                long informationId = x.Key.InformationId ?? 0;

                if (informations.TryGetValue(informationId, out var information))
                {

                    // The first info flagged IsClientDataRequired receives the information id as
                    // text in the row.
                    var info = x.Key.Infos.Where(info => info.IsClientDataRequired).FirstOrDefault();
                    if (info == null)
                        throw new ApplicationException("Invalid information received");

                    dataSetRow = new DataSetRow(x.Key);
                    if (!dataSetRow.TrySetCellString(info.Id, x.Key.InformationId.ToString(), out _))
                        throw new ApplicationException("Cannot set cell string for information '" + info.Id + "'");

                    // Each field uses the converter for its own ValueType. On failure SenderId
                    // falls back to 0, while the other five fields fall back to an empty string.
                    if (!DataToSegmentConvertions[information.SenderId.ValueType].TryConvertFrom(information.SenderId.GetValue(), out var informationSenderId))
                        informationSenderId = 0;

                    dataSetRow.SetCellValue("SenderId", information.SenderId.ValueType, informationSenderId);

                    if (!DataToSegmentConvertions[information.PayerId.ValueType].TryConvertFrom(information.PayerId.GetValue(), out var informationPayerId))
                        informationPayerId = "";

                    dataSetRow.SetCellValue("PayerId", information.PayerId.ValueType, informationPayerId);

                    if (!DataToSegmentConvertions[information.ReceiverId.ValueType].TryConvertFrom(information.ReceiverId.GetValue(), out var informationReceiverId))
                        informationReceiverId = "";

                    dataSetRow.SetCellValue("ReceiverId", information.ReceiverId.ValueType, informationReceiverId);

                    if (!DataToSegmentConvertions[information.TransactionId.ValueType].TryConvertFrom(information.TransactionId.GetValue(), out var informationTransactionId))
                        informationTransactionId = "";

                    dataSetRow.SetCellValue("TransactionId", information.TransactionId.ValueType, informationTransactionId);

                    if (!DataToSegmentConvertions[information.SenderCC.ValueType].TryConvertFrom(information.SenderCC.GetValue(), out var informationSenderCC))
                        informationSenderCC = "";

                    dataSetRow.SetCellValue("SenderCC", information.SenderCC.ValueType, informationSenderCC);

                    if (!DataToSegmentConvertions[information.ReceiverCC.ValueType].TryConvertFrom(information.ReceiverCC.GetValue(), out var informationReceiverCC))
                        informationReceiverCC = "";

                    dataSetRow.SetCellValue("ReceiverCC", information.ReceiverCC.ValueType, informationReceiverCC);
                }
            }

            return segment;
        }
    }
}
