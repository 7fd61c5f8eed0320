using System;
using MinoTia.HL7.ITS;
using Npgsql;
using Xunit;

// The tests share the static cache and one database: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTia.EIS.Tests
{
    internal static class TestDatabase
    {
        /// <summary>
        /// A fresh identifier, so that every run of every test has its own rows.
        /// </summary>
        public static string NewId(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static CE Code(string code)
        {
            CE ce = new CE();
            ce.code = code;
            ce.displayName = code;
            return ce;
        }

        /// <summary>
        /// Runs SQL directly, behind the library's back, with the values as $1, $2, ...
        /// </summary>
        public static object Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("EIS_CONNECTION_STRING")))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = value });
                    }
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
