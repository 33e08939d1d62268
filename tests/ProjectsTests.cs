/*
 * Tests the AMP host services against a throwaway database built from ampSample.sql. xUnit builds
 * a new ProjectsTests instance per test, so each test gets its own temp file loaded with the
 * sample and an opened projects service. The helpers read through a separate Datastore on the same
 * file, look up item GUIDs by AMPId and WPType, and save measurements the way the host does: rows
 * first, then AfterMeasurementSave. LibTests checks which folder the library service picks for its
 * database from the HostApp flag.
 */
using System.Data;
using System.Data.OleDb;
using ampHost;
using HostServices;
using ILVSLib.Datastores;
using Xunit;

/// <summary>
/// Carries only the GUID that IMeasurement asks for.
/// </summary>
class Measurement : IMeasurement
{
    public Guid MSRMNTGID { get; set; }
}

public class ProjectsTests
{
    /// <summary>
    /// A fresh temp folder per instance keeps tests from sharing a database file.
    /// </summary>
    readonly string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "amp.mdb");
    /// <summary>
    /// Used for setup and checks, separately from the service's own datastore on the same file.
    /// </summary>
    readonly Datastore db;
    readonly ampProjectsHostServices service;
    Guid projGID;

    public ProjectsTests()
    {
        // The connection will not create the file, so an empty one is written before the sample
        // script runs.
        File.WriteAllBytes(file, new byte[0]);
        db = Datastores.CreateDatastore(OleDbDatastore.PrepareConnectionString(file, ""), ConnectionType.OleDb);
        db.ExecMultipleScripts(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ampSample.sql")), null);
        service = Open();
    }
    /// <summary>
    /// A second call simulates reopening the database. It builds a new service, runs InitProject
    /// from Guid.Empty and overwrites projGID with the result.
    /// </summary>
    ampProjectsHostServices Open()
    {
        var opened = new ampProjectsHostServices(new DatastoreSpec { Filename = file, ProjectsDBPassword = "" });
        projGID = opened.InitProject(Guid.NewGuid(), Guid.Empty);
        return opened;
    }
    /// <summary>
    /// Returns the first column of every row, in query order.
    /// </summary>
    List<object> Column(string sql)
    {
        return db.CreateAndLoadDatatable("t", sql).Rows.Cast<DataRow>().Select(row => row[0]).ToList();
    }
    /// <summary>
    /// Single throws unless exactly one AMP record matches, so this also asserts uniqueness.
    /// </summary>
    string WPGID(int ampId, int wpType)
    {
        return Column($"Select WPGID From alcPMWPsInterfaceToAMP Where AMPId = {ampId} And WPType = {wpType}").Single().ToString();
    }
    // Saves a measurement as the host does: its row, its links, then AfterMeasurementSave.
    Measurement Measure(Guid sheet, params (string WPGID, double Value)[] links)
    {
        var msrmnt = new Measurement { MSRMNTGID = Guid.NewGuid() };
        db.ExecScript("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDRNGGID, MSRMNTDescr, MSRMNTType) Values (@M, @P, @S, 'wall', 1)",
            new() { ["@M"] = msrmnt.MSRMNTGID, ["@P"] = projGID, ["@S"] = sheet });
        // One link row per tuple, with the tuple's number stored as the link's Value.
        foreach (var link in links)
            db.ExecScript("Insert Into alcPMMeasurementWPs (MSRMNTGID, WPGID, [Value]) Values (@M, @W, @V)",
                new() { ["@M"] = msrmnt.MSRMNTGID, ["@W"] = link.WPGID, ["@V"] = link.Value });
        service.AfterMeasurementSave(null, msrmnt, null);
        return msrmnt;
    }

    [Fact]
    public void InitProjectRefusesADatabaseWithoutBFPOZ()
    {
        // Without BFPOZ the file is not accepted. This service is built with no password set.
        db.ExecScript("Drop Table BFPOZ");
        var fresh = new ampProjectsHostServices(new DatastoreSpec { Filename = file });
        Assert.Equal("Not an AMP database", Assert.ThrowsAny<Exception>(() => fresh.InitProject(Guid.NewGuid(), Guid.Empty)).Message);
    }

    [Fact]
    public void InitProjectAddsTablesOnceAndOpensTheSameProject()
    {
        Guid first = projGID;
        // Opening again must return the same project and keep a single version row at 1.011. The
        // four interface rows, rather than eight, show the sample's groups and items were not
        // added twice.
        Open();
        Assert.Equal(first, projGID);
        Assert.Equal(new object[] { "1.011" }, Column("Select DBVersion From alcPMProjects"));
        Assert.Equal(4, Column("Select WPGID From alcPMWPsInterfaceToAMP").Count);
    }

    [Fact]
    public void InitProjectUpgradesA1_006Database()
    {
        // Two interface rows with Count 3, Width 4 and Length 5 are added, one with a formula and
        // one without. The version is then set back to 1.006 so the later upgrade steps run on the
        // next open.
        db.ExecMultipleScripts("Insert Into alcPMMeasurementsInterfaceToAMP ([Count], [Width], [Length], Formula) Values (3, 4, 5, 'L*2') GO " +
            "Insert Into alcPMMeasurementsInterfaceToAMP ([Count], [Width], [Length], Formula) Values (3, 4, 5, '') GO " +
            "Update alcPMProjects Set DBVersion = '1.006'", null);
        Open();
        // Ordering by Formula descending puts the formula row first. Its Count + Width + Length
        // drops to 0, while the plain row keeps 3 + 4 + 5 = 12.
        Assert.Equal(new object[] { 0.0, 12.0 }, Column("Select [Count] + [Width] + [Length] From alcPMMeasurementsInterfaceToAMP Order By Formula Desc"));
        Assert.Equal(new object[] { "1.011" }, Column("Select DBVersion From alcPMProjects"));
    }

    [Fact]
    public void UpdateWPsTableFollowsYMAndGRUP()
    {
        // Item 11 stays in the sample and item 12 is about to be removed. One measurement links to
        // both, with values 1 and 2.
        string kept = WPGID(11, 2), dropped = WPGID(12, 2);
        Measure(Guid.NewGuid(), (kept, 1), (dropped, 2));
        // YM loses item 12 and gains item 13, and GRUP loses group 1 and gains group 3.
        db.ExecMultipleScripts("Delete From YM Where SATIRSNO = 12 GO Insert Into YM Values (13, 2, 100, 'C30', 'Concrete C30') GO " +
            "Delete From GRUP Where SATIRSNO = 1 GO Insert Into GRUP Values (3, 2, '01.1.1', 'Slabs')", null);
        service.UpdateWPsTable(Guid.NewGuid());
        // After the update, the interface table mirrors YM and GRUP: groups 2 and 3 (type 1) and
        // items 11 and 13 (type 2).
        Assert.Equal(new object[] { "2:1", "3:1", "11:2", "13:2" }, Column("Select AMPId || ':' || WPType From alcPMWPsInterfaceToAMP Order By WPType, AMPId"));
        // A surviving item keeps its GUID, and only the link to the removed item disappears from
        // both link tables.
        Assert.Equal(kept, WPGID(11, 2));
        Assert.Equal(new object[] { kept }, Column("Select WPGID From alcPMMeasurementWPs"));
        Assert.Equal(new object[] { kept }, Column("Select WPGID From alcPMMeasurementsInterfaceToAMP"));
    }

    [Fact]
    public void LoadWBSReturnsGroupsAndItems()
    {
        // Rows are keyed by WPGID so each sample record can be checked by its AMPId.
        var rows = service.LoadWBS(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToDictionary(row => row["WPGID"].ToString());
        Assert.Equal(4, rows.Count);
        // The top group has ObjType "0002", no parent and the project's GUID in WPProjGID.
        Assert.Equal(new object[] { "(01) Structure", "0002", DBNull.Value, projGID.ToString() },
            new[] { "WPDescr", "ObjType", "ObjParentGID", "WPProjGID" }.Select(column => rows[WPGID(1, 1)][column]));
        Assert.Equal(WPGID(1, 1), rows[WPGID(2, 1)]["ObjParentGID"]);
        // An item has ObjType "0003", unit m3, price 85.5, and its group as parent.
        Assert.Equal(new object[] { "(C25) Concrete C25", "m3", 85.5, WPGID(2, 1), "0003" },
            new[] { "WPDescr", "WPUnit", "WPPrice", "ObjParentGID", "ObjType" }.Select(column => rows[WPGID(11, 2)][column]));

        // "ExportingProject" gives no rows but the same column names as alcPMWP.
        DataTable exporting = service.LoadWBS(Guid.NewGuid(), "ExportingProject");
        Assert.Empty(exporting.Rows);
        Assert.Equal(db.CreateAndLoadDatatable("t", "Select * From alcPMWP").Columns.Cast<DataColumn>().Select(column => column.ColumnName),
            exporting.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
        // A "WPGID=<guid>" argument narrows the result to that one record.
        Assert.Equal(WPGID(12, 2), service.LoadWBS(Guid.NewGuid(), "WPGID=" + WPGID(12, 2)).Rows.Cast<DataRow>().Single()["WPGID"]);
    }

    [Fact]
    public void LoadWBSMeasurementsTreeSumsMeasurementsUnderTheirItems()
    {
        string item = WPGID(11, 2);
        // Two measurements on the same item, 2.5 and 1.5, should give it Qnt 2.5 + 1.5 = 4.0.
        Measurement wall = Measure(Guid.NewGuid(), (item, 2.5));
        Measure(Guid.NewGuid(), (item, 1.5));
        var rows = service.LoadWBSMeasurementsTree(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToList();
        // Six distinct WPGIDs: the four WBS records plus one row per measurement.
        Assert.Equal(6, rows.Select(row => row["WPGID"].ToString()).Distinct().Count());
        Assert.Equal(4.0, rows.Single(row => row["WPGID"].ToString() == item)["Qnt"]);
        // Measurement rows carry ObjType "00MM" and hang under the item they measure.
        Assert.Equal(new object[] { item, item }, rows.Where(row => (string)row["ObjType"] == "00MM").Select(row => row["ObjParentGID"]));

        // Passing a measurement's GUID text returns only that measurement, with its own 2.5 as
        // Qnt.
        DataRow single = service.LoadWBSMeasurementsTree(Guid.NewGuid(), wall.MSRMNTGID.ToString()).Rows.Cast<DataRow>().Single();
        Assert.Equal(new object[] { wall.MSRMNTGID.ToString(), 2.5 }, new[] { single["MSRMNTGID"], single["Qnt"] });
    }

    [Fact]
    public void OnDeleteSheetSqlDeletesOnlyThatSheetsAmpRows()
    {
        Guid sheet = Guid.NewGuid();
        Measure(sheet, (WPGID(11, 2), 1));
        Measurement other = Measure(Guid.NewGuid(), (WPGID(11, 2), 1));
        // The returned SQL is run by the caller. Only the deleted sheet's interface row goes, and
        // the other sheet's stays.
        db.ExecScript(service.OnDeleteSheet(sheet));
        Assert.Equal(new object[] { other.MSRMNTGID.ToString() }, Column("Select MSRMNTGID From alcPMMeasurementsInterfaceToAMP"));
    }

    [Fact]
    public void AfterMeasurementSaveKeepsOneAmpRowPerLink()
    {
        Measurement wall = Measure(Guid.NewGuid(), (WPGID(11, 2), 2), (WPGID(12, 2), 3));
        // Formula is appended without a space, so an empty formula adds nothing to the text.
        string lengths = "Select [Count] || ' ' || [Width] || ' ' || [Length] || Formula From alcPMMeasurementsInterfaceToAMP Order By [Length]";
        // Each link gives one row with Count 1, Width 1 and Length equal to the link's Value.
        Assert.Equal(new object[] { "1.0 1.0 2.0", "1.0 1.0 3.0" }, Column(lengths));

        db.ExecScript("Update alcPMMeasurementWPs Set [Value] = 7 Where [Value] = 2");
        // Saving again replaces the rows rather than adding to them: still two rows, with 2 now 7.
        service.AfterMeasurementSave(null, wall, null);
        Assert.Equal(new object[] { "1.0 1.0 3.0", "1.0 1.0 7.0" }, Column(lengths));

        var connection = new OleDbConnection(db.conString);
        connection.Open();
        OleDbTransaction txn = connection.BeginTransaction();
        // Inside an open transaction, every Value becomes 9 and the save runs with that
        // transaction.
        db.ExecScript("Update alcPMMeasurementWPs Set [Value] = 9", null, "", txn);
        service.AfterMeasurementSave(null, wall, txn);
        // Read through the same transaction, both lengths are 9, so the save wrote inside the
        // caller's transaction.
        Assert.Equal(new object[] { 9.0, 9.0 }, db.CreateAndLoadDatatable("t", "Select [Length] From alcPMMeasurementsInterfaceToAMP", txn).Rows.Cast<DataRow>().Select(row => row[0]));
        txn.Rollback();
        connection.Close();
        // After rollback, the rows from before the transaction are back.
        Assert.Equal(new object[] { "1.0 1.0 3.0", "1.0 1.0 7.0" }, Column(lengths));
    }

    [Fact]
    public void DataOpReturnsTheAmpRowsOfOneItem()
    {
        Measurement wall = Measure(Guid.NewGuid(), (WPGID(11, 2), 2));
        Measure(Guid.NewGuid(), (WPGID(12, 2), 3));
        // Only the queried item's interface row comes back, not the other item's.
        DataRow row = service.DataOp(WPGID(11, 2)).Rows.Cast<DataRow>().Single();
        Assert.Equal(wall.MSRMNTGID.ToString(), row["MSRMNTGID"]);
    }
}

public class LibTests
{
    [Fact]
    public void LibraryDatabaseLiesInTheHostAppFolder()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // With HostApp set, the library file keeps its name from Filename but lies in HostApp's
        // folder. The "/elsewhere" folder is ignored.
        var spec = new DatastoreSpec { Filename = "/elsewhere/lib.mdb", ServiceSpecificFlags = "UserId=ann;HostApp=" + Path.Combine(folder, "host.exe") };
        Assert.Contains(Path.Combine(folder, "lib.mdb"), new ampLibHostServices(spec).Datastore.conString);
        // Without HostApp, the same file name is looked for in the application folder.
        spec.ServiceSpecificFlags = "UserId=ann";
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "lib.mdb"), new ampLibHostServices(spec).Datastore.conString);
    }
}
