// Stand-in for the host framework's ILVSLib and ILStandardLIB libraries: token and file helpers,
// the application flags, and the Datastore through which the plug-in reaches its databases.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using System.Text.RegularExpressions;

namespace ILVSLib
{
    public static class ilLIB
    {
        public static class AppFlags
        {
            public static string UserGID = Guid.Empty.ToString();
            public static bool IsStandAlone, DisableDeleteProject, DisableUsersEdit, DisableUserLogin,
                DisableExportProject, DisableImportProject, ShowAboutForm, ShowServerName;
        }
        // Reads the value of a "Name=Value" token; "" when the token or the text is missing.
        public static string ReadToken(string name, string text, string separator)
        {
            foreach (string token in (text ?? "").Split(separator))
                if (token.StartsWith(name + "=")) return token.Substring(name.Length + 1);
            return "";
        }
        public static void ThrowExceptionSNH(string msg)
        {
            throw new Exception(msg);
        }
        public static void StreamToFile(System.IO.Stream stream, string filename)
        {
            using (var file = System.IO.File.Create(filename)) stream.CopyTo(file);
        }
        public static void SetColumnsToEditable(DataTable table, string columns)
        {
            foreach (string column in columns.Split(';')) table.Columns[column].ReadOnly = false;
        }
    }
}

namespace ILVSLib.Datastores
{
    public enum ConnectionType { OleDb }

    public static class Datastores
    {
        public static Datastore CreateDatastore(string conString, ConnectionType connectionType)
        {
            return new OleDbDatastore(conString);
        }
    }
    public class OleDbDatastore : Datastore
    {
        public OleDbDatastore(string conString) : base(conString)
        {
        }
        public static string PrepareConnectionString(string filename, string password)
        {
            var builder = new DbConnectionStringBuilder();
            builder["Provider"] = "Microsoft.Jet.OLEDB.4.0";
            builder["Data Source"] = filename;
            builder["Jet OLEDB:Database Password"] = password;
            return builder.ConnectionString;
        }
    }
    public class Datastore
    {
        public string conString;
        List<string> schemaTables;

        public Datastore(string conString)
        {
            this.conString = conString;
        }
        // Work with a transaction runs on its connection; otherwise on a connection of its own.
        T Run<T>(object txn, Func<OleDbConnection, T> work)
        {
            if (txn is OleDbTransaction transaction) return work(transaction.Connection);
            var connection = new OleDbConnection(conString);
            connection.Open();
            try
            {
                return work(connection);
            }
            finally
            {
                connection.Close();
            }
        }
        public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null, Dictionary<string, object> prms = null)
        {
            return Run(txn, connection =>
            {
                var table = new DataTable(name);
                using (var reader = connection.CreateCommand(sql, prms).ExecuteReader())
                {
                    // A column takes its declared type, else the type of its first value, else text.
                    var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        rows.Add(new object[reader.FieldCount]);
                        reader.GetValues(rows.Last());
                    }
                    for (int i = 0; i < types.Length; i++)
                        table.Columns.Add(reader.GetName(i), types[i] != typeof(byte[]) ? types[i] :
                            rows.Select(row => row[i]).FirstOrDefault(value => value != DBNull.Value)?.GetType() ?? typeof(string));
                    foreach (object[] row in rows) table.Rows.Add(row);
                }
                table.AcceptChanges();
                return table;
            });
        }
        public void ExecScript(string sql, Dictionary<string, object> prms = null, string description = "", object txn = null)
        {
            Run(txn, connection => connection.CreateCommand(sql, prms).ExecuteNonQuery());
        }
        // Jet runs one statement at a time, so the scripts are split at the word GO.
        public void ExecMultipleScripts(string scripts, Dictionary<string, object> prms)
        {
            foreach (string script in Regex.Split(scripts, @"\bGO\b"))
                if (script.Trim() != "") ExecScript(script, prms);
        }
        public bool TableExists(string name)
        {
            if (schemaTables == null)
                schemaTables = CreateAndLoadDatatable("tables", "Select name From sqlite_master Where type = 'table'")
                    .AsEnumerable().Select(row => row[0].ToString().ToLowerInvariant()).ToList();
            return schemaTables.Contains(name.ToLowerInvariant());
        }
        public void ClearSchemaTables()
        {
            schemaTables = null;
        }
        // Only new rows are written, so the commands are the table's insert.
        public string GetCommands(DataTable table, string tableName, string keyColumn)
        {
            var columns = table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList();
            return string.Format("Insert Into {0} ([{1}]) Values (@{2})", tableName, string.Join("],[", columns), string.Join(",@", columns));
        }
        public void UpdateDB(DataTable table, string tableName, string commands)
        {
            foreach (DataRow row in table.Select("", "", DataViewRowState.Added))
                ExecScript(commands, table.Columns.Cast<DataColumn>().ToDictionary(column => "@" + column.ColumnName, column => row[column]));
            table.AcceptChanges();
        }
    }
}

namespace ILStandardLIB
{
    public static class ilStandardLIB
    {
        public static string ApplicationFolder { get { return AppContext.BaseDirectory; } }
    }
}
