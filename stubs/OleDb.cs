// Stand-in for the Jet (Access) provider of System.Data.OleDb, which runs on Windows only. An .mdb
// file here is an SQLite file opened through Microsoft.Data.Sqlite, and the database password is
// not enforced. Jet's SQL is taken where SQLite's differs: {guid} literals, + next to a string
// literal, and the functions NOW, Datediff('n', ...), CDbl and CInt.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        static readonly Regex jetSql = new Regex(
            @"'(?:[^']|'')*'|\+(?=\s*')|(?<='(?:[^']|'')*'\s*)\+|\{(?<guid>[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\}");
        readonly SqliteConnection connection;
        OleDbTransaction transaction;

        public OleDbConnection(string conString)
        {
            var jet = new DbConnectionStringBuilder { ConnectionString = conString };
            connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = (string)jet["Data Source"], Mode = SqliteOpenMode.ReadWrite, Pooling = false
            }.ToString());
        }
        public void Open()
        {
            connection.Open();
            connection.CreateFunction("NOW", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            connection.CreateFunction("Datediff", (string interval, string from, string to) => interval == "n"
                ? (long)(DateTime.Parse(to, CultureInfo.InvariantCulture) - DateTime.Parse(from, CultureInfo.InvariantCulture)).TotalMinutes
                : throw new NotSupportedException("Datediff interval " + interval));
            connection.CreateFunction("CDbl", (object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture));
            connection.CreateFunction("CInt", (object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }
        public OleDbTransaction BeginTransaction()
        {
            transaction = new OleDbTransaction(this, connection.BeginTransaction());
            return transaction;
        }
        public void Close()
        {
            connection.Close();
        }
        // GUIDs are kept as Guid.ToString() text, so literals, parameters and row values all meet.
        internal SqliteCommand CreateCommand(string sql, IDictionary<string, object> prms)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction?.SqliteTransaction;
            command.CommandText = jetSql.Replace(sql, m => m.Groups["guid"].Success
                ? "'" + m.Groups["guid"].Value.ToLowerInvariant() + "'" : m.Value == "+" ? "||" : m.Value);
            if (prms != null)
                foreach (var prm in prms) command.Parameters.AddWithValue(prm.Key, prm.Value is Guid ? prm.Value.ToString() : prm.Value ?? DBNull.Value);
            return command;
        }
    }
    public class OleDbTransaction : IDisposable
    {
        internal readonly SqliteTransaction SqliteTransaction;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction sqliteTransaction)
        {
            Connection = connection;
            SqliteTransaction = sqliteTransaction;
        }
        public OleDbConnection Connection { get; }
        public void Commit()
        {
            SqliteTransaction.Commit();
        }
        public void Rollback()
        {
            SqliteTransaction.Rollback();
        }
        public void Dispose()
        {
            SqliteTransaction.Dispose();
        }
    }
}
