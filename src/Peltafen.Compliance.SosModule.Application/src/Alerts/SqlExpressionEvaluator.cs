using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Evaluates an alert criteria's boolean SQL expression: runs SELECT (expression) on the
    /// database connection of the current unit of work; true only when it yields true.
    /// </summary>
    public class SqlExpressionEvaluator : ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SqlExpressionEvaluator(IUnitOfWorkManager unitOfWorkManager)
        {
            _unitOfWorkManager = unitOfWorkManager;
        }

        public async Task<bool> ExecuteAsync(string expression)
        {
            object value = await ScalarAsync(expression, null);
            return value is not null && value is not DBNull && Convert.ToBoolean(value);
        }

        /// <summary>
        /// The value of SELECT (expression), with the given values bound as its parameters;
        /// null when it yields no row.
        /// </summary>
        internal async Task<object> ScalarAsync(string expression, IDictionary<string, object> parameters)
        {
            var database = _unitOfWorkManager.Current.GetDbContext<ComplianceDbContext>().Database;
            await database.OpenConnectionAsync();
            try
            {
                using var command = database.GetDbConnection().CreateCommand();
                command.CommandText = $"SELECT ({expression})";
                command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                foreach (var (name, value) in parameters ?? new Dictionary<string, object>())
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                return await command.ExecuteScalarAsync();
            }
            finally
            {
                await database.CloseConnectionAsync();
            }
        }
    }
}
