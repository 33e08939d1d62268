/*
 * Exercises the host services' user sessions against a users database made in a fresh temporary
 * folder for each test. The helpers build a service from semicolon-joined flags whose HostApp path
 * points into that folder, read tables, and add or age session rows. The tests check where the
 * file is made, the static flags Initialize sets, sign-in, heartbeat, logout, idle-session cleanup
 * and the objects transaction lock.
 */
using System.Data;
using ampHost;
using HostServices;
using ILVSLib;
using Xunit;

// ilLIB.AppFlags is static, so the tests that sign in run one at a time, in this class.
public class UsersTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty folder and its own
    /// users file.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The flags string ends with the caller's flags after a semicolon, for example
    /// "HostApp=&lt;folder&gt;\host.exe;UserId=ann".
    /// </summary>
    ampApplicationManagementHostServices Service(string flags)
    {
        return new ampApplicationManagementHostServices(new DatastoreSpec
        {
            Filename = "ignored.mdb", ServiceSpecificFlags = "HostApp=" + Path.Combine(folder, "host.exe") + ";" + flags
        });
    }
    /// <summary>
    /// The optional transaction lets a test read inside an open objects transaction and see its
    /// uncommitted rows.
    /// </summary>
    DataTable Load(ampApplicationManagementHostServices service, string sql, object txn = null)
    {
        return service.Datastore.CreateAndLoadDatatable("t", sql, txn);
    }
    // Whole seconds, as Jet keeps NOW().
    static string MinutesAgo(int minutes)
    {
        // For example, minutes 3 at 10:15:30 gives the same day at 10:12:30.
        return DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss");
    }
    void SetLastAlive(ampApplicationManagementHostServices service, string userGID, int minutesAgo)
    {
        // Backdates a session so the idle rules can be tested without waiting.
        service.Datastore.ExecScript("Update alcUL Set ULLA = @ULLA Where ULGID = @ULGID",
            new Dictionary<string, object> { { "@ULLA", MinutesAgo(minutesAgo) }, { "@ULGID", userGID } });
    }
    void AddSession(ampApplicationManagementHostServices service, string userGID, int minutesAgo)
    {
        // A session row and an in-use object row are added together, so deletion tests can check
        // that both tables are cleared.
        service.Datastore.ExecScript("Insert Into alcUL (ULGID, ULLA, ULFlag) Values (@ULGID, @ULLA, 0)",
            new Dictionary<string, object> { { "@ULGID", userGID }, { "@ULLA", MinutesAgo(minutesAgo) } });
        service.Datastore.ExecScript("Insert Into alcObjectsInUse (UserId, ObjGID) Values (@UserId, @ObjGID)",
            new Dictionary<string, object> { { "@UserId", userGID }, { "@ObjGID", Guid.NewGuid() } });
    }

    [Fact]
    public void UsersFileIsMadeBesideTheHostAppAndKept()
    {
        // The file lands beside the HostApp path; a second service signed in as bob still reads
        // ann's row, so the file outlives the service that made it.
        Service("UserId=ann").Initialize();
        Assert.True(File.Exists(Path.Combine(folder, "exnUsers.mdb")));
        Assert.Equal(1, Load(Service("UserId=bob"), "Select * From alcAMUsers Where UserId = 'ann'").Rows.Count);

        // With no HostApp flag the file goes in the test binary's folder; deleting it first shows
        // that touching Datastore alone recreates it.
        var inAppFolder = new ampApplicationManagementHostServices(new DatastoreSpec { ServiceSpecificFlags = "UserId=ann" });
        string appFile = Path.Combine(AppContext.BaseDirectory, "exnUsers.mdb");
        File.Delete(appFile);
        Assert.True(inAppFolder.Datastore.TableExists("alcUL"));
        Assert.True(File.Exists(appFile));
    }

    [Fact]
    public void InitializeSetsTheFlagsAndSignsInNewAndKnownUsers()
    {
        // The apostrophe checks that the user id is quoted safely, and EmbeddedInAMP=1 turns on
        // every Disable flag and clears IsStandAlone.
        var first = Service("UserId=o'neil;EmbeddedInAMP=1");
        first.Initialize();
        Assert.False(ilLIB.AppFlags.IsStandAlone);
        Assert.True(ilLIB.AppFlags.DisableDeleteProject && ilLIB.AppFlags.DisableUsersEdit && ilLIB.AppFlags.DisableUserLogin
            && ilLIB.AppFlags.DisableExportProject && ilLIB.AppFlags.DisableImportProject);
        Assert.False(ilLIB.AppFlags.ShowAboutForm || ilLIB.AppFlags.ShowServerName);
        DataRow user = Load(first, "Select * From alcAMUsers").Rows.Cast<DataRow>().Single();
        // The user's GID is followed by the user id in three columns.
        Assert.Equal(new object[] { ilLIB.AppFlags.UserGID, "o'neil", "o'neil", "o'neil" }, user.ItemArray);
        string userGID = ilLIB.AppFlags.UserGID;
        // Three minutes is past the two-minute idle limit, so this session is stale at the next
        // sign-in.
        SetLastAlive(first, userGID, 3);

        // Signing in again reuses the stored GID rather than adding a second user row.
        Service("UserId=o'neil;EmbeddedInAMP=0").Initialize();
        Assert.True(ilLIB.AppFlags.IsStandAlone);
        Assert.Equal(userGID, ilLIB.AppFlags.UserGID);
        Assert.Equal(1, Load(first, "Select * From alcAMUsers").Rows.Count);
        // The stale session was cleared before the new one was added.
        Assert.Equal(1, Load(first, "Select * From alcUL").Rows.Count);
        Assert.Empty(Load(first, "Select * From alcObjectsInUse").Rows);
    }

    [Fact]
    public void AnEmptyUserIdIsRefused()
    {
        // The exact message is checked, so changing the text breaks this test.
        Assert.Equal("User Id not given", Assert.ThrowsAny<Exception>(() => Service("EmbeddedInAMP=1").Initialize()).Message);
    }

    [Fact]
    public void UserIsAliveRefreshesTheSession()
    {
        var service = Service("UserId=ann");
        service.Initialize();
        // Ten minutes old would be deleted, so the session survives only because UserIsAlive
        // resets its time.
        SetLastAlive(service, ilLIB.AppFlags.UserGID, 10);
        service.UserIsAlive();
        service.DeleteInactiveUsers();
        Assert.Equal(1, Load(service, "Select * From alcUL").Rows.Count);
    }

    [Fact]
    public void UserLogoutDeletesOnlyTheUsersRows()
    {
        var service = Service("UserId=ann");
        string other = Guid.NewGuid().ToString();
        service.Initialize();
        AddSession(service, ilLIB.AppFlags.UserGID, 0);
        AddSession(service, other, 0);
        service.UserLogout();
        // Only the other user's rows remain in both tables after logout.
        Assert.Equal(other, Load(service, "Select ULGID From alcUL").Rows.Cast<DataRow>().Single()[0]);
        Assert.Equal(other, Load(service, "Select UserId From alcObjectsInUse").Rows.Cast<DataRow>().Single()[0]);
    }

    [Fact]
    public void DeleteInactiveUsersDeletesSessionsIdleMoreThanTwoMinutes()
    {
        var service = Service("UserId=ann");
        string idle = Guid.NewGuid().ToString(), recent = Guid.NewGuid().ToString();
        service.Initialize();
        // Sessions aged 3 and 2 minutes bracket the limit: exactly 2 is kept, so only sessions
        // idle longer than that are removed.
        AddSession(service, idle, 3);
        AddSession(service, recent, 2);
        service.DeleteInactiveUsers();
        var sessions = Load(service, "Select ULGID From alcUL").Rows.Cast<DataRow>().Select(row => row[0]).ToList();
        Assert.Contains(recent, sessions);
        Assert.Contains(ilLIB.AppFlags.UserGID, sessions);
        Assert.DoesNotContain(idle, sessions);
        Assert.Empty(Load(service, "Select * From alcObjectsInUse Where UserId = '" + idle + "'").Rows);
        Assert.Single(Load(service, "Select * From alcObjectsInUse Where UserId = '" + recent + "'").Rows);
    }

    [Fact]
    public void ObjectsTransactionHoldsTheLockAndCommitsOrRollsBack()
    {
        var service = Service("UserId=ann");
        service.Initialize();
        // Replace is used instead of string.Format because the braces of the GUID literal would be
        // read as format items.
        string insert = "Insert Into alcAMUsers (UserGID, UserId) Values ({00000000-0000-0000-0000-000000000001}, '{0}')";
        string lockRows = "Select * From alcObjectsInUse Where ObjGID = {00000000-0000-0000-0000-000000000000}";

        // Starting with true adds a lock row that the query inside the transaction sees.
        object txn = service.StartObjectsTransaction(true);
        Assert.Single(Load(service, lockRows, txn).Rows);
        service.Datastore.ExecScript(insert.Replace("{0}", "kept"), null, "", txn);
        service.CommitObjectsTransaction(txn);
        txn = service.StartObjectsTransaction(true);
        service.Datastore.ExecScript(insert.Replace("{0}", "dropped"), null, "", txn);
        service.RollbackObjectsTransaction(txn);

        // Neither commit nor rollback leaves the lock row behind, and only the committed insert
        // persists; Order By fixes the compared order.
        Assert.Empty(Load(service, lockRows).Rows);
        Assert.Equal(new[] { "ann", "kept" }, Load(service, "Select UserId From alcAMUsers Order By UserId").Rows.Cast<DataRow>().Select(row => row[0]));
    }
}
