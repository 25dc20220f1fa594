// Part of the SQL Server stand-in: keeps the data in a SQLite file, made from schema.sql
// (tables and seed rows) when it does not exist, and runs the procedures of procedures.sql,
// each a named block of SQLite statements that use the parameters by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

public class StandInDatabase
{
    SqliteConnection _connection;
    Dictionary<string, string> _procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public StandInDatabase(string file)
    {
        bool exists = File.Exists(file);
        _connection = new SqliteConnection("Data Source=" + file);
        _connection.Open();
        if (!exists)
        {
            Execute(Resource("schema.sql"), new Dictionary<string, object>(), new Dictionary<string, object>());
        }
        string[] blocks = Regex.Split(Resource("procedures.sql"), @"^-- PROCEDURE ", RegexOptions.Multiline);
        for (int i = 1; i < blocks.Length; i++)
        {
            int end = blocks[i].IndexOf('\n');
            _procedures[blocks[i].Substring(0, end).Trim()] = blocks[i].Substring(end + 1);
        }
    }

    public string Procedure(string name)
    {
        string body;
        return _procedures.TryGetValue(name, out body) ? body : null;
    }

    /// <summary>
    /// Runs the statements of sql in one transaction, binding each @name from arguments (NULL
    /// when not passed). A row selected with columns that are all named OP_... fills outputs
    /// instead of being returned.
    /// </summary>
    public List<StatementResult> Execute(string sql, Dictionary<string, object> arguments, Dictionary<string, object> outputs)
    {
        List<StatementResult> results = new List<StatementResult>();
        lock (_connection)
        {
            using (SqliteTransaction transaction = _connection.BeginTransaction())
            {
                foreach (string statement in Regex.Split(sql, @";\s*$", RegexOptions.Multiline))
                {
                    if (statement.Trim() != "")
                    {
                        results.Add(Run(statement, arguments, transaction));
                    }
                }
                transaction.Commit();
            }
        }
        results.RemoveAll(result =>
        {
            if (result.Columns == null || !Array.TrueForAll(result.Columns, c => c.StartsWith("OP_", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            for (int c = 0; c < result.Columns.Length && result.Rows.Count > 0; c++)
            {
                outputs[result.Columns[c]] = result.Rows[0][c];
            }
            return true;
        });
        return results;
    }

    StatementResult Run(string statement, Dictionary<string, object> arguments, SqliteTransaction transaction)
    {
        using (SqliteCommand command = new SqliteCommand(statement, _connection, transaction))
        {
            foreach (Match name in Regex.Matches(statement, @"@\w+"))
            {
                object value;
                if (!command.Parameters.Contains(name.Value))
                {
                    command.Parameters.AddWithValue(name.Value, arguments.TryGetValue(name.Value.Substring(1), out value) ? value : DBNull.Value);
                }
            }
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                StatementResult result = new StatementResult();
                if (reader.FieldCount > 0)
                {
                    result.Columns = new string[reader.FieldCount];
                    for (int c = 0; c < result.Columns.Length; c++)
                    {
                        result.Columns[c] = reader.GetName(c);
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[result.Columns.Length];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                }
                reader.Close();
                result.RecordsAffected = reader.RecordsAffected;
                return result;
            }
        }
    }

    public void Close()
    {
        lock (_connection)
        {
            _connection.Close();
        }
    }

    static string Resource(string name)
    {
        using (StreamReader reader = new StreamReader(typeof(StandInDatabase).Assembly.GetManifestResourceStream(name)))
        {
            return reader.ReadToEnd();
        }
    }
}

/// <summary>
/// What one statement gave: its columns and rows, or, for one without a result set, the
/// number of rows that it changed.
/// </summary>
public class StatementResult
{
    public string[] Columns;
    public List<object[]> Rows = new List<object[]>();
    public int RecordsAffected;
}
