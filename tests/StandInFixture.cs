using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in in the test process on the port of App.config's cStr, on a
/// fresh database made from the seed, with the folders that the code writes to and never
/// creates (the result folder empty); stops it after the tests.
/// </summary>
public class StandInFixture : IDisposable
{
    TdsServer _server;

    public StandInFixture()
    {
        string file = AppDomain.CurrentDomain.BaseDirectory + "test.db";
        File.Delete(file);
        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "LogDataI");
        string results = ConfigurationManager.AppSettings["ResultPath"];
        if (Directory.Exists(results))
        {
            Directory.Delete(results, true);
        }
        Directory.CreateDirectory(results);
        string source = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["cStr"]).DataSource;
        _server = new TdsServer(int.Parse(source.Split(',')[1]), file);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
    }

    /// <summary>
    /// Reads back what a job stored where no web method reads it; values bind as @p0, @p1, ...
    /// </summary>
    public static DataTable Query(string sql, params string[] values)
    {
        SqlCommand command = new SqlCommand(sql, new SqlConnection(ConfigurationManager.AppSettings["cStr"]));
        for (int i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue("@p" + i, values[i]);
        }
        DataTable table = new DataTable();
        new SqlDataAdapter(command).Fill(table);
        return table;
    }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}
