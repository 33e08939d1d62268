// Does the host program's part and no more: creates ampHost's services as the takeoff program does,
// then runs one command a line from standard input and prints what each returns.
using System.Data;
using System.Data.Common;
using System.Globalization;
using ampHost;
using HostServices;
using ILVSLib;

// Exactly two arguments are needed: the ServiceSpecificFlags string, which both services receive
// unchanged, and the database path. Any other count prints the usage line and exits with code 1.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- \"<ServiceSpecificFlags>\" <AMP database file>");
    return 1;
}
string flags = args[0], file = Path.GetFullPath(args[1]);
// The users service gets only the flags. The projects service also gets the database file and an
// empty password.
var users = new ampApplicationManagementHostServices(new DatastoreSpec { ServiceSpecificFlags = flags });
var projects = new ampProjectsHostServices(new DatastoreSpec { Filename = file, ProjectsDBPassword = "", ServiceSpecificFlags = flags });
// The connection opens the file read-write without creating it. A missing database is therefore
// first written as an empty file, then filled from ampSample.sql beside the program, one
// GO-separated statement at a time.
if (!File.Exists(file))
{
    File.WriteAllBytes(file, new byte[0]);
    projects.Datastore.ExecMultipleScripts(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ampSample.sql")), null);
}
// Starts empty. Each open passes the previous result back in and keeps what InitProject returns.
Guid projGID = Guid.Empty;
string line;
while ((line = Console.ReadLine()) != null)
{
    // Splitting drops empty entries, so repeated spaces are harmless. For example, "measure
    // <WPGID> 2.5 <sheet GUID>" gives arg = the WPGID, words[2] = "2.5" and words[3] = the sheet.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string arg = words.Length > 1 ? words[1] : null;
    // A failing command prints "error: " and its message, and the loop reads the next line. This
    // covers bad GUID text and a missing word, which throws on indexing.
    try
    {
        switch (words.FirstOrDefault())
        {
            // A blank line yields no words, so FirstOrDefault gives null and nothing runs.
            case null: break;
            case "login":
                users.Initialize();
                // Prints the application flags as they stand after Initialize.
                Console.WriteLine(ilLIB.AppFlags.UserGID + " IsStandAlone=" + ilLIB.AppFlags.IsStandAlone);
                break;
            case "alive": users.UserIsAlive(); break;
            case "logout": users.UserLogout(); break;
            case "inactive": users.DeleteInactiveUsers(); break;
            case "open":
                projGID = projects.InitProject(Guid.NewGuid(), projGID);
                Console.WriteLine(projGID);
                break;
            case "wbs": Print(projects.LoadWBS(Guid.NewGuid(), arg)); break;
            case "tree": Print(projects.LoadWBSMeasurementsTree(Guid.NewGuid(), arg)); break;
            case "measure":
                // The host saves the measurement and its link, then tells the services.
                var msrmnt = new Measurement { MSRMNTGID = Guid.NewGuid() };
                // The measurement row ties the measurement to the project from the last open and
                // to the sheet in words[3].
                projects.Datastore.ExecScript("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDRNGGID, MSRMNTDescr, MSRMNTType) " +
                    "Values (@MSRMNTGID, @ProjGID, @SheetGID, 'measurement', 1)",
                    new() { ["@MSRMNTGID"] = msrmnt.MSRMNTGID, ["@ProjGID"] = projGID, ["@SheetGID"] = new Guid(words[3]) });
                // The value is parsed with the invariant culture, so "2.5" reads as 2.5 whatever
                // the machine's locale.
                projects.Datastore.ExecScript("Insert Into alcPMMeasurementWPs (MSRMNTGID, WPGID, [Value]) Values (@MSRMNTGID, @WPGID, @Value)",
                    new() { ["@MSRMNTGID"] = msrmnt.MSRMNTGID, ["@WPGID"] = new Guid(arg), ["@Value"] = double.Parse(words[2], CultureInfo.InvariantCulture) });
                // Called only after both rows exist, with no project domain and no transaction, so
                // each script commits on its own.
                projects.AfterMeasurementSave(null, msrmnt, null);
                Console.WriteLine(msrmnt.MSRMNTGID);
                break;
            case "deletesheet":
                // The SQL returned is run here and also echoed.
                string deleteSql = projects.OnDeleteSheet(new Guid(arg));
                projects.Datastore.ExecScript(deleteSql);
                Console.WriteLine(deleteSql);
                break;
            case "dataop": Print(projects.DataOp(arg)); break;
            case "lib":
                // Arg names the library file. The printed Data Source shows where the service
                // actually placed it, which can differ from arg's folder.
                var lib = new ampLibHostServices(new DatastoreSpec { Filename = arg, ServiceSpecificFlags = flags });
                Console.WriteLine(new DbConnectionStringBuilder { ConnectionString = lib.Datastore.conString }["Data Source"]);
                break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}
return 0;

// Prints a tab-separated header of column names, then one tab-separated line per row. DBNull
// values print as empty fields.
static void Print(DataTable table)
{
    Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
    foreach (DataRow row in table.Rows) Console.WriteLine(string.Join("\t", row.ItemArray));
}

/// <summary>
/// The only member IMeasurement requires is the GUID, which the services use to find the
/// measurement's rows.
/// </summary>
class Measurement : IMeasurement
{
    public Guid MSRMNTGID { get; set; }
}
