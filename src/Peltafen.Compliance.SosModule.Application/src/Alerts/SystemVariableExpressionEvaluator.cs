using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Evaluates an alert criteria's customer expression: a SQL expression yielding a customer id,
    /// which may use the system variables @TenantId and @UserId (the session's tenant and user,
    /// bound as parameters). 0 when it yields nothing.
    /// </summary>
    public class SystemVariableExpressionEvaluator : ITransientDependency
    {
        private readonly SqlExpressionEvaluator _sqlExpressionEvaluator;
        private readonly IAbpSession _abpSession;

        public SystemVariableExpressionEvaluator(SqlExpressionEvaluator sqlExpressionEvaluator, IAbpSession abpSession)
        {
            _sqlExpressionEvaluator = sqlExpressionEvaluator;
            _abpSession = abpSession;
        }

        public async Task<long> EvaluateCustomerAsync(string expression)
        {
            var variables = new Dictionary<string, object>();
            if (expression.Contains("@TenantId", StringComparison.OrdinalIgnoreCase))
                variables["TenantId"] = _abpSession.TenantId;
            if (expression.Contains("@UserId", StringComparison.OrdinalIgnoreCase))
                variables["UserId"] = _abpSession.UserId;

            object value = await _sqlExpressionEvaluator.ScalarAsync(expression, variables);
            return value is null || value is DBNull ? 0 : Convert.ToInt64(value);
        }
    }
}
