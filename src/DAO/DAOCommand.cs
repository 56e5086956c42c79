using System;
using System.Data;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.ResourceManagement
{
    /// <summary>
    /// Commands in a session's transaction, with the values as the parameters @p0, @p1, ...
    /// </summary>
    internal static class DAOCommand
    {
        public static IDbCommand Create(DBSession dbSession, string sql, params object[] values)
        {
            IDbCommand command = dbSession.Connection.CreateCommand();
            command.Transaction = dbSession.Transaction;
            command.CommandText = sql;

            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }

        /// <summary>
        /// Runs the command and gives the number of rows it changed.
        /// </summary>
        public static int Execute(DBSession dbSession, string sql, params object[] values)
        {
            using (IDbCommand command = Create(dbSession, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static string GetString(IDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
