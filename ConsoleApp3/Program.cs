/*
 * Connects to a GBase database using mostly fixed connection settings, then prints the tabname
 * column of every row the systables query returns.
 */
using System;
using GBS.Data.GBasedbt;

namespace ConsoleApp3
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");
            GbsConnectionStringBuilder builder = new GbsConnectionStringBuilder();
            // When the GBASE_HOST environment variable is set, it overrides the fallback host; the
            // other settings are fixed.
            builder.Host = Environment.GetEnvironmentVariable("GBASE_HOST") ?? "192.168.80.104";
            builder.Service = "9088";
            builder.Server = "gbase01";
            builder.Database = "testdb";
            builder.UID = "gbasedbt";
            builder.Pwd = "<password>";
            builder.DbLocale = "zh_CN.utf8";
            builder.ClientLocale = "zh_CN.utf8";
            using GbsConnection conn = new GbsConnection(builder.ConnectionString);
            // The connection must be opened before commands run, and the using declaration
            // disposes it when Main returns.
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"select * from systables";
                using var result = cmd.ExecuteReader();
                // Each Read call advances one row and returns false after the last row, so an
                // empty result prints nothing.
                while (result.Read())
                {
                    // The column is looked up by name, so the query must return a tabname column.
                    Console.WriteLine(result["tabname"]);
                }
            }
        }
    }
}
