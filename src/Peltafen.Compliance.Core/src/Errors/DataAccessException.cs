using System;
using System.Data.Common;

namespace Peltafen.Compliance.Errors
{
    /// <summary>
    /// A database command failed; the message names the command text or the statement given.
    /// </summary>
    public class DataAccessException : PeltafenComplianceException
    {
        public DataAccessException(string message, string source, Exception innerException)
            : base(message, source, innerException)
        {
        }

        public DataAccessException(DbCommand command, string sql, Exception innerException)
            : base(BuildMessage(command, sql, innerException), null, innerException)
        {
        }

        private static string BuildMessage(DbCommand command, string sql, Exception innerException)
        {
            var text = command?.CommandText ?? sql;
            return $"{innerException?.Message} - Command: {text}";
        }
    }

    /// <summary>
    /// An insert clashed with an existing primary key or unique index.
    /// </summary>
    public class DuplicatedPrimaryKeyException : DataAccessException
    {
        public DuplicatedPrimaryKeyException(DbCommand command, string sql, Exception innerException)
            : base(command, sql, innerException)
        {
        }
    }

    /// <summary>
    /// A statement broke a constraint (foreign key, check).
    /// </summary>
    public class ConstraintViolationException : DataAccessException
    {
        public ConstraintViolationException(DbCommand command, string sql, Exception innerException)
            : base(command, sql, innerException)
        {
        }
    }

    /// <summary>
    /// A statement named a table or column that does not exist.
    /// </summary>
    public class DatabaseObjectNotFoundException : DataAccessException
    {
        public DatabaseObjectNotFoundException(DbCommand command, string sql, Exception innerException)
            : base(command, sql, innerException)
        {
        }
    }
}
