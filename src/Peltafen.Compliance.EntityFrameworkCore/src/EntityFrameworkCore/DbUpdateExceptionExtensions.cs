using System;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// Tells a save refused by a constraint (a row still referenced by another, a check) apart from
    /// any other database failure.
    /// </summary>
    public static class DbUpdateExceptionExtensions
    {
        public static bool IsConstraintException(this DbUpdateException exception)
        {
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is PostgresException postgresException)
                {
                    return postgresException.SqlState == PostgresErrorCodes.ForeignKeyViolation
                        || postgresException.SqlState == PostgresErrorCodes.CheckViolation;
                }
            }

            return false;
        }
    }
}
