using System.Data.SqlServerCe;

namespace GarraNor
{
    /// <summary>
    /// A command on a store with its parameters given as name, value pairs.
    /// </summary>
    internal static class StoreCommand
    {
        public static SqlCeCommand Create(SqlCeConnection connection, string sql, params object[] parameters)
        {
            SqlCeCommand command = new SqlCeCommand();
            command.CommandText = sql;
            command.Connection = connection;
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.Add((string)parameters[i], parameters[i + 1]);
            return command;
        }
    }
}
