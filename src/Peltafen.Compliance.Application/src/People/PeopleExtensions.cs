/*
 * Reads rows of the People.Person table through a SqlServerApi and maps them into Person objects.
 * It also pushes a newer system modification timestamp onto a person's Customer and Supplier rows.
 * Both public lookups follow the same pattern: open the connection, build a parameterized text
 * command, pass it to the private reader helper, and in a finally block close the connection only
 * if it was closed on entry. The helper depends on each SELECT listing its seventeen columns in
 * the exact order it reads them by ordinal. The timestamp update runs two separate UPDATE
 * statements on the same connection, one per table.
 */
using Abp.Domain.Entities.Auditing;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;
using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Each public method here manages the connection itself, so callers may pass an api whose
    /// connection is either open or closed.
    /// </summary>
    public static class PeopleExtensions
    {
        /// <summary>
        /// Executes the given command and returns the first row mapped to a Person, or null when no
        /// row qualifies. When findNotDeleted is true, rows whose IsDeleted column is true are
        /// skipped. Ordinals 0 to 16 must match the SELECT column order of every caller.
        /// </summary>
        private static Person GetPerson(SqlServerApi dbapi, DbCommand c, bool findNotDeleted)
        {
            using (var r = dbapi.ExecuteReader(c))
            {
                while (r.Read())
                {
                    // Ordinal 14 is IsDeleted. For example, if the query yields a deleted row
                    // followed by an active one, the deleted row is skipped and the active one is
                    // returned.
                    if (findNotDeleted && r.GetBoolean(14))
                    {
                        // Es la misma identificacion, pero está marcada como borrada (eliminado fisico.)
                        // Cuando se hace una actualización de la persona borrada, se actualiza su identificacion,
                        // por lo tanto, probablemente ya no encontrará más la identificacion original.
                        continue;
                    }

                    // Returning inside the using block still disposes the reader. Nullable columns
                    // are checked with IsDBNull before reading, because the typed getters cannot
                    // read a database NULL. Name, Identification, TenantId, CreationTime and
                    // IsDeleted are read directly, so they are expected to be non-null.
                    return new Person()
                    {
                        Id = r.GetInt64(0),
                        Name = r.GetString(1),
                        Identification = r.GetString(2),
                        IdentificationTypeId = r.GetInt64(3),
                        EmpresaId = (r.IsDBNull(4)) ? null : (int?)r.GetInt32(4),
                        PersonType = (PersonType)r.GetByte(5),
                        IdTributaria = (!r.IsDBNull(6)) ? r.GetString(6) : null,
                        EmpresaTransId = (!r.IsDBNull(7)) ? (int?)r.GetInt32(7) : null,
                        SucursalTransId = (!r.IsDBNull(8)) ? (int?)r.GetInt32(8) : null,
                        TenantId = r.GetInt32(9),
                        CreationTime = r.GetDateTime(10),
                        CreatorUserId = (!r.IsDBNull(11)) ? (long?)r.GetInt64(11) : null,
                        LastModificationTime = (!r.IsDBNull(12)) ? (DateTime?)r.GetDateTime(12) : null,
                        LastModifierUserId = (!r.IsDBNull(13)) ? (long?)r.GetInt64(13) : null,
                        IsDeleted = r.GetBoolean(14),
                        DeleterUserId = (!r.IsDBNull(15)) ? (long?)r.GetInt64(15) : null,
                        DeletionTime = (!r.IsDBNull(16)) ? (DateTime?)r.GetDateTime(16) : null
                    };
                }
            }

            // Reached when the reader is empty or when every row was skipped as deleted.
            return null;
        }

        /// <summary>
        /// Obtiene la información de una persona, tenga o no los datos de cliente/proveedor.
        /// </summary>
        /// <param name="dbapi">Api de consultas para SqlServer.</param>
        /// <param name="tenantId">Id del tenant al que pertenece la información.</param>
        /// <param name="identification">Identificación de la persona.</param>
        /// <param name="identificationTypeId">Tipo de la identificación.</param>
        /// <param name="empresaId">Id de la empresa; NULL: Persona es cliente y proveedor.</param>
        /// <param name="findNotDeleted">True: Solo devuelve la entidad de persona que no esté marcada como eliminada.</param>
        /// <returns>Instancia de la persona con datos de persona.</returns>
        public static Person GetPerson(this SqlServerApi dbapi, int tenantId, string identification, long identificationTypeId, int? empresaId = null, bool findNotDeleted = true, bool withNavigationProperties = false, bool useInBuffer = false)
        {
            if (dbapi == null) throw new ArgumentNullException(nameof(dbapi));
            // Identification is validated up front because its length is used below as the
            // parameter size.
            if (string.IsNullOrWhiteSpace(identification)) throw new ArgumentException($"'{nameof(identification)}' cannot be null or whitespace.", nameof(identification));

            // This flag is true when the connection was not open on entry. The finally block uses
            // it so that only a connection opened here is closed, and a caller's open connection
            // is left untouched.
            var wasConnectionOpen = !dbapi.IsConnectionOpen;

            try
            {
                dbapi.OpenConnection();

                using (var c = dbapi.CreateCommand(CommandType.Text))
                {
                    // The column order here fixes the ordinals read by the private GetPerson.
                    // NOLOCK lets the read proceed without waiting on shared locks, so it may see
                    // uncommitted rows.
                    c.CommandText = @"SELECT [Id]
                                           , [Name]
                                           , [Identification]
                                           , [IdentificationTypeId]
                                           , [EmpresaId]
                                           , [PersonType]
                                           , [IdTributaria]
                                           , [EmpresaTransId]
                                           , [SucursalTransId]
                                           , [TenantId]
                                           , [CreationTime]
                                           , [CreatorUserId]
                                           , [LastModificationTime]
                                           , [LastModifierUserId]
                                           , [IsDeleted]
                                           , [DeleterUserId]
                                           , [DeletionTime]
                                        FROM [People].[Person] WITH (NOLOCK)
                                       WHERE [TenantId] = @p_TenantId
                                         AND [Identification] = @p_Identification
                                         AND [IdentificationTypeId] = @p_IdentificationTypeId";

                    c.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId });
                    // Size is set to the exact length of the value, so the parameter declaration
                    // varies with each identification length.
                    c.Parameters.Add(new SqlParameter("@p_Identification", SqlDbType.NVarChar) { Value = identification, Size = identification.Length });
                    c.Parameters.Add(new SqlParameter("@p_IdentificationTypeId", SqlDbType.BigInt) { Value = identificationTypeId });

                    // This is a lifted comparison, so a null, zero or negative empresaId compares
                    // false and selects rows with no company. For example, empresaId = 7 adds
                    // EmpresaId = 7, while null or 0 adds EmpresaId IS NULL, which matches the
                    // record the parameter doc describes as both customer and supplier.
                    if (empresaId > 0)
                    {
                        c.CommandText += " AND [EmpresaId] = @p_EmpresaId";
                        c.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = empresaId.Value });
                    }
                    else
                    {
                        c.CommandText += " AND [EmpresaId] IS NULL";
                    }

                    // Several rows may match these filters; the helper returns the first row the
                    // reader yields, skipping deleted rows when findNotDeleted is true.
                    return GetPerson(dbapi, c, findNotDeleted);
                }
            }
            finally
            {
                // Runs both on success and on exceptions, including those thrown while reading.
                if (wasConnectionOpen) dbapi.CloseConnection();
            }
        }

        /// <summary>
        /// Obtiene la información de una persona, tenga o no los datos de cliente/proveedor.
        /// </summary>
        /// <param name="dbapi">Api de consultas para SqlServer.</param>
        /// <param name="personId">Identificador de la persona.</param>
        public static Person GetPerson(this SqlServerApi dbapi, long personId)
        {
            if (dbapi == null) throw new ArgumentNullException(nameof(dbapi));

            // Same connection handling as the other overload: the connection is closed afterwards
            // only if it was closed on entry.
            var wasConnectionOpen = !dbapi.IsConnectionOpen;

            try
            {
                dbapi.OpenConnection();

                using (var c = dbapi.CreateCommand(CommandType.Text))
                {
                    c.CommandText = @"SELECT [Id]
                                           , [Name]
                                           , [Identification]
                                           , [IdentificationTypeId]
                                           , [EmpresaId]
                                           , [PersonType]
                                           , [IdTributaria]
                                           , [EmpresaTransId]
                                           , [SucursalTransId]
                                           , [TenantId]
                                           , [CreationTime]
                                           , [CreatorUserId]
                                           , [LastModificationTime]
                                           , [LastModifierUserId]
                                           , [IsDeleted]
                                           , [DeleterUserId]
                                           , [DeletionTime]
                                        FROM [People].[Person] WITH (NOLOCK)
                                       WHERE [Id] = @p_Id";

                    c.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.BigInt) { Value = personId });

                    // Deleted rows are not filtered out here, so a person marked deleted is still
                    // returned by id. The result is null only when no row has that id.
                    return GetPerson(dbapi, c, false);
                }
            }
            finally
            {
                if (wasConnectionOpen) dbapi.CloseConnection();
            }
        }

        /// <summary>
        /// Actualizar la marca de tiempo de la última modificacion que vino del sistema como tal (SIN CONSIDERAR LA INFORMACIÓN ADMINISTRATIVA.)
        /// </summary>
        /// <param name="dbapi">Api de consultas para SqlServer.</param>
        /// <param name="personId">Identificador de la persona.</param>
        /// <param name="timestamp">Marca de tiempo de la última vez que se modificó información del sistema para esta persona.</param>
        public static void SetPersonSystemLastModificationTime(this SqlServerApi dbapi, long personId, DateTime timestamp)
        {
            if (dbapi == null) throw new ArgumentNullException(nameof(dbapi));

            var wasConnectionOpen = !dbapi.IsConnectionOpen;

            try
            {
                dbapi.OpenConnection();

                // Two commands are used, one per table, each with its own parameter set.
                using (var c = dbapi.CreateCommand(CommandType.Text, 0))
                using (var d = dbapi.CreateCommand(CommandType.Text, 0))
                {
                    // The condition lets the stored value only move forward. With a stored 10:00
                    // and a timestamp of 09:00 the row is left unchanged, while a NULL or an
                    // earlier stored value is replaced. A person with no Customer row simply
                    // updates zero rows.
                    c.CommandText = @"UPDATE [People].[Customer] SET [SystemLastModificationTime] = @p_SystemLastModificationTime
                                              WHERE [PersonId] = @p_PersonId
                                                AND (   [SystemLastModificationTime] IS NULL
                                                     OR [SystemLastModificationTime] < @p_SystemLastModificationTime)";
                    c.Parameters.Add(new SqlParameter("@p_SystemLastModificationTime", SqlDbType.DateTime2) { Value = timestamp });
                    c.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = personId });
                    // The affected-row count is not checked, so a missing Customer row raises no
                    // error.
                    dbapi.ExecuteNonQuery(c);

                    // Applies the same forward-only rule to the Supplier table for the same
                    // person.
                    d.CommandText = @"UPDATE [People].[Supplier] SET [SystemLastModificationTime] = @p_SystemLastModificationTime
                                              WHERE [PersonId] = @p_PersonId
                                                AND (   [SystemLastModificationTime] IS NULL
                                                     OR [SystemLastModificationTime] < @p_SystemLastModificationTime)";
                    d.Parameters.Add(new SqlParameter("@p_SystemLastModificationTime", SqlDbType.DateTime2) { Value = timestamp });
                    d.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = personId });
                    dbapi.ExecuteNonQuery(d);
                }
            }
            finally
            {
                // Runs even if either UPDATE throws. If the Customer update succeeded and the
                // Supplier one fails, this method does not undo the first change.
                if (wasConnectionOpen) dbapi.CloseConnection();
            }
        }
    }
}
