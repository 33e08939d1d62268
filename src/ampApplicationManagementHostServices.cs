/*
 * Hosts the application-management service over a local users .mdb file reached through OleDb. The
 * Datastore property opens that file lazily and, when it is missing, writes an empty database from
 * embedded resources and runs the users schema script. Initialize sets the host flags from the
 * semicolon-separated service flags, then logs the user in, creating an alcAMUsers row the first
 * time and a session row in alcUL each time. UserIsAlive refreshes that session row, while
 * DeleteInactiveUsers and UserLogout delete stale or ended sessions along with their
 * alcObjectsInUse rows. Each object transaction opens its own OleDb connection from
 * ControlAccessDatastore and closes it on commit or rollback.
 */
using System;
using HostServices;
using System.Data;
using ILVSLib;
using ILVSLib.Datastores;

namespace ampHost
{
    public class ampApplicationManagementHostServices : ApplicationManagementService
    {
        public ampApplicationManagementHostServices(DatastoreSpec dsSpec) :
            base(dsSpec)
        {
        }
        /// <summary>
        /// Builds the datastore once and caches it in m_Datastore; the folder comes from
        /// UsersDBFolder and the file name is fixed.
        /// </summary>
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    dsSpec.Filename = System.IO.Path.Combine(UsersDBFolder, "exnUsers.mdb");
                    dsSpec.ProjectsDBPassword = "";
                    // m_Datastore must be assigned before PrepareUsersFile runs, because that
                    // method reads Datastore again; if the field were still null, the getter would
                    // re-enter itself without end.
                    m_Datastore = ILVSLib.Datastores.Datastores.CreateDatastore(
                        OleDbDatastore.PrepareConnectionString(dsSpec.Filename, dsSpec.ProjectsDBPassword), ConnectionType.OleDb);
                    PrepareUsersFile();
                }
                return m_Datastore;
            }
        }
        /// <summary>
        /// Leaves an existing file alone; otherwise writes the EmptyDB resource bytes to
        /// dsSpec.Filename and runs the users script from resources through the already cached
        /// datastore.
        /// </summary>
        private void PrepareUsersFile()
        {
            if (System.IO.File.Exists(dsSpec.Filename)) return; /// not allowing exception but has to exist
            ilLIB.StreamToFile(new System.IO.MemoryStream((byte[])RsrcManager.GetObject("EmptyDB")),
                dsSpec.Filename);
            Datastore.ExecMultipleScripts((string)RsrcManager.GetObject(ApplicationManagementService.UsersDB), null);
        }
        /// <summary>
        /// Builds a new ResourceManager over this assembly's ampHost.ampResources on every access.
        /// </summary>
        System.Resources.ResourceManager RsrcManager
        {
            get
            {
                return new System.Resources.ResourceManager(
                    "ampHost.ampResources",
                    System.Reflection.Assembly.GetExecutingAssembly());
            }
        }
        /// <summary>
        /// Reads the HostApp token from the semicolon-separated service flags and returns its
        /// directory, so a token of C:\Apps\Amp\host.exe gives C:\Apps\Amp; with no token the
        /// application folder is used.
        /// </summary>
        private string UsersDBFolder
        {
            get
            {
                string fullLibPath = ilLIB.ReadToken("HostApp", dsSpec.ServiceSpecificFlags, ";");
                if (!string.IsNullOrEmpty(fullLibPath)) return System.IO.Path.GetDirectoryName(fullLibPath);
                else return ILStandardLIB.ilStandardLIB.ApplicationFolder;
            }
        }
        /// <summary>
        /// Puts braces around the default hyphenated GUID text; the result is written unquoted into
        /// the SQL built throughout this class.
        /// </summary>
        public override string GuidToStr(Guid guid)
        {
            return "{" + guid.ToString() + "}";
        }
        /// <summary>
        /// Purges stale sessions first, then, inside one object transaction, finds or creates the
        /// user row and adds an alcUL session row stamped with NOW() and flag 0.
        /// </summary>
        protected override void AutoUserLogIn(string userCode)
        {
            DeleteInactiveUsers();
            if (userCode == "") ilLIB.ThrowExceptionSNH("User Id not given");
            // Quotes are doubled for the SQL literal, so ab'c becomes ab''c; a null code passes
            // the check above and is used as an empty string.
            string safeUserCode = (userCode ?? "").Replace("'", "''");
            object txn = null;
            try
            {
                txn = StartObjectsTransaction(true);
                System.Data.DataTable userTable = Datastore.CreateAndLoadDatatable("User",
                    string.Format("Select * From alcAMUsers Where UserId = '{0}'", safeUserCode));
                // An unknown user gets a fresh GUID and a row whose UserId, Name and Password all
                // equal the code; a known user's stored UserGID is reused. Either way
                // AppFlags.UserGID is set before the session insert reads it.
                if (userTable.Rows.Count == 0)
                {
                    ilLIB.AppFlags.UserGID = System.Guid.NewGuid().ToString();
                    Datastore.ExecScript(string.Format(
                        "Insert Into alcAMUsers ([UserGID],[UserId],[Name],[Password]) " +
                        "Values ({0},'{1}','{1}','{1}')", GuidToStr(new Guid(ilLIB.AppFlags.UserGID)), safeUserCode), null, "", txn);
                }
                else
                    ilLIB.AppFlags.UserGID = userTable.Rows[0]["UserGID"].ToString();
                Datastore.ExecScript(
                    string.Format("Insert Into alcUL (ULGID,ULLA,ULFlag) Values ({0},NOW(),0)",
                                 GuidToStr(new Guid(ilLIB.AppFlags.UserGID))), null, "", txn);
                CommitObjectsTransaction(txn);
            }
            catch
            {
                // Rollback runs only if the transaction was started; the original exception is
                // then rethrown.
                if (txn != null) RollbackObjectsTransaction(txn);
                throw;
            }
        }
        /// <summary>
        /// base.Initialize runs first and the host flags are set next, so the automatic login with
        /// the UserId token happens with these flags already in place.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            ilLIB.AppFlags.IsStandAlone = ilLIB.ReadToken("EmbeddedInAMP", dsSpec.ServiceSpecificFlags, ";") != "1"; /// More than 1 user at a time can enter AMP
            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableUsersEdit = true;
            ilLIB.AppFlags.DisableUserLogin = true;
            ilLIB.AppFlags.DisableExportProject = true;
            ilLIB.AppFlags.DisableImportProject = true;
            ilLIB.AppFlags.ShowAboutForm = false;
            ilLIB.AppFlags.ShowServerName = false;
            AutoUserLogIn(ilLIB.ReadToken("UserId", dsSpec.ServiceSpecificFlags, ";"));
        }
        /// <summary>
        /// Opens a dedicated connection, begins a transaction on it and takes the global lock
        /// through it. The returned transaction owns that connection until CommitObjectsTrans or
        /// RollbackObjectsTrans closes it. If any step fails, the partial transaction is rolled
        /// back, the connection closed and the exception rethrown.
        /// </summary>
        protected override object StartObjectsTrans(bool setGlobalLock)
        {
            System.Data.OleDb.OleDbTransaction objTxn = null;
            System.Data.OleDb.OleDbConnection txnConnection = null;
            try
            {
                txnConnection = new System.Data.OleDb.OleDbConnection(ControlAccessDatastore.conString);
                txnConnection.Open();
                objTxn = txnConnection.BeginTransaction();
                SetGlobalLock(objTxn);
            }
            catch
            {
                if (objTxn != null) objTxn.Rollback();
                if(txnConnection != null) txnConnection.Close();
                throw;
            }
            return objTxn;
        }
        /// <summary>
        /// Anything that is not an OleDbTransaction is ignored. The lock is released first, and the
        /// finally block still commits and closes the connection if that release throws.
        /// </summary>
        protected override void CommitObjectsTrans(object txn, bool removeGlobalLock)
        {
            if (txn is System.Data.OleDb.OleDbTransaction objTxn)
            {
                try
                {
                    RemoveGlobalLock(txn);
                }
                finally
                {
                    // The connection is read before Commit because a committed or rolled-back
                    // OleDb transaction no longer reports its connection.
                    System.Data.OleDb.OleDbConnection txnConnection = objTxn.Connection;
                    objTxn.Commit();
                    objTxn.Dispose();
                    txnConnection.Close();
                }
            }
        }
        protected override void RollbackObjectsTrans(object txn, bool removeGlobalLock)
        {
            if (txn is System.Data.OleDb.OleDbTransaction objTxn)
            {
                try
                {
                    RemoveGlobalLock(txn);
                }
                finally
                {
                    System.Data.OleDb.OleDbConnection txnConnection = objTxn.Connection;
                    objTxn.Rollback();
                    objTxn.Dispose();
                    txnConnection.Close();
                }
            }
        }
        /// <summary>
        /// Skips users without a GID; otherwise deletes the session row and the alcObjectsInUse
        /// rows whose UserId holds the same braced GID, as two statements joined by the GO
        /// separator.
        /// </summary>
        public override void UserLogout()
        {
            if (ilLIB.AppFlags.UserGID == System.Guid.Empty.ToString() || ilLIB.AppFlags.UserGID == "") return; /// synced
            string exe = string.Format(
                "Delete From alcUL Where ULGID = {0} GO\r Delete From alcObjectsInUse Where UserId = {0}",
                GuidToStr(new Guid(ilLIB.AppFlags.UserGID)));
            ControlAccessDatastore.ExecMultipleScripts(exe, null); /// Server is MS Access so it does not support multiple scripts
        }
        /// <summary>
        /// Refreshes ULLA so DeleteInactiveUsers, which drops sessions idle for more than two
        /// minutes, keeps this session.
        /// </summary>
        public override void UserIsAlive()
        {
            if (ilLIB.AppFlags.UserGID == System.Guid.Empty.ToString()) return; /// synced
            string exe = string.Format("Update alcUL Set ULLA = NOW() Where ULGID = {0}", GuidToStr(new Guid(ilLIB.AppFlags.UserGID)));
            ControlAccessDatastore.ExecScript(exe, null);
        }
        /// <summary>
        /// Selects sessions whose ULLA is more than two minutes away from now in either direction
        /// ('n' is the DateDiff minute interval), then deletes them and their alcObjectsInUse rows
        /// in one batch.
        /// </summary>
        public override void DeleteInactiveUsers()
        {
            DataTable UnusingUsers = Datastore.CreateAndLoadDatatable("temp", 
                                "Select ULGID From alcUL Where Abs(Datediff('n',ULLA,NOW())) > 2");
            // Returning early when nothing is stale keeps the WHERE clauses below from ever being
            // empty.
            if (UnusingUsers.Rows.Count == 0) return;
            // where[0] filters alcUL by ULGID and where[1] filters alcObjectsInUse by UserId; for
            // stale GIDs A and B they become (ULGID = {A}) OR (ULGID = {B}) and (UserId = {A}) OR
            // (UserId = {B}).
            string[] where = { "", "" };
            foreach (DataRow unusingUser in UnusingUsers.Rows)
            {
                string usrgid = GuidToStr(new Guid(unusingUser["ULGID"].ToString()));
                where[0] += string.Format("{0}{1}",
                    where[0] == "" ? "" : " OR ",
                    string.Format("(ULGID = {0})", usrgid));
                where[1] += string.Format("{0}{1}",
                    where[1]== "" ? "" : " OR ",
                    string.Format("(UserId = {0})", usrgid));
            }
            string exe = string.Format(
                "Delete From alcUL Where {0} GO\r Delete From alcObjectsInUse Where {1}", where[0], where[1]); /// ++ does not work in one transaction
            ControlAccessDatastore.ExecMultipleScripts(exe, null);
        }
    }
}
