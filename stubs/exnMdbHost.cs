// Stand-in for the host's own Access host services (exnMdbHost), which ampHost extends: the
// library database, and the project database with its tables, project row and version steps.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using HostServices.Service;
using ILVSLib.Datastores;

namespace exnMdbHost
{
    public class exnMdbLibHostServices
    {
        protected DatastoreSpec dsSpec;
        Datastore m_Datastore;

        public exnMdbLibHostServices(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
        }
        protected virtual string LibFolder { get { return Path.GetDirectoryName(dsSpec.Filename); } }
        // The library database is the file named by dsSpec.Filename, inside LibFolder.
        public Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                    m_Datastore = Datastores.CreateDatastore(OleDbDatastore.PrepareConnectionString(
                        Path.Combine(LibFolder, Path.GetFileName(dsSpec.Filename)), dsSpec.ProjectsDBPassword), ConnectionType.OleDb);
                return m_Datastore;
            }
        }
    }
    public abstract class exnMdbProjectsHostServices : ProjectsService
    {
        protected delegate void exnDBUpdate();
        protected DatastoreSpec dsSpec;
        protected string ProjGID;
        protected string[] DBVersions;
        protected exnDBUpdate[] exnDBUpdateMethods;
        // ObjPos of the measurement rows, which places them after the items.
        protected int m_MsrmntNoBase = 1000000;
        Datastore m_Datastore;

        protected exnMdbProjectsHostServices(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
            SetDBUpdateInfo();
        }
        public Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                    m_Datastore = Datastores.CreateDatastore(OleDbDatastore.PrepareConnectionString(
                        dsSpec.Filename, dsSpec.ProjectsDBPassword), ConnectionType.OleDb);
                return m_Datastore;
            }
        }
        protected abstract string OpeningParenthesis { get; }
        protected abstract string ClosingParenthesis { get; }
        protected abstract ApplicationMode AppMode { get; }
        // The host's own tables, at their newest shape.
        protected virtual string DBScript
        {
            get
            {
                return "Create Table alcPMProjects (ProjGID GUID, ProjCode TEXT(50), ProjTitle TEXT(255), DBVersion TEXT(10))\r\nGO\r\n" +
                    "Create Table alcPMDrawings (DRNGGID GUID, DRNGProjGID GUID)\r\nGO\r\n" +
                    "Create Table alcPMMeasurements (MSRMNTGID GUID, MSRMNTProjGID GUID, MSRMNTDRNGGID GUID, MSRMNTDescr TEXT(255), " +
                    "MSRMNTMCGID GUID, MSRMNTOwnerGID GUID, MSRMNTColor INTEGER, MSRMNTType INTEGER, MSRMNTLabel TEXT(255))\r\nGO\r\n" +
                    "Create Table alcPMMeasurementWPs (MSRMNTGID GUID, WPGID GUID, [Value] DOUBLE)\r\nGO\r\n" +
                    "Create Table alcPMWP (WPGID GUID, WPDescr TEXT(255), WPUnit TEXT(20), WPPrice DOUBLE, ObjParentGID GUID, " +
                    "ObjType TEXT(4), ObjPos INTEGER, WPProjGID GUID)\r\nGO";
            }
        }
        protected virtual void SetDBUpdateInfo()
        {
        }
        public virtual string GuidToStr(Guid guid)
        {
            return "{" + guid.ToString() + "}";
        }
        // Makes the tables and records the project at the newest version; the last two arguments are
        // not used by this stand-in.
        protected void PrepareMdbDatabase(Guid projGID, string filename, string code, string title, bool overwrite, object tag)
        {
            var datastore = Datastores.CreateDatastore(OleDbDatastore.PrepareConnectionString(filename, dsSpec.ProjectsDBPassword), ConnectionType.OleDb);
            datastore.ExecMultipleScripts(DBScript, null);
            datastore.ExecScript("Insert Into alcPMProjects (ProjGID, ProjCode, ProjTitle, DBVersion) Values (@ProjGID, @ProjCode, @ProjTitle, @DBVersion)",
                new Dictionary<string, object> { { "@ProjGID", projGID }, { "@ProjCode", code }, { "@ProjTitle", title }, { "@DBVersion", DBVersions.Last() } });
        }
        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            DataRow project = Datastore.CreateAndLoadDatatable("alcPMProjects", "Select ProjGID, DBVersion From alcPMProjects").Rows[0];
            for (int i = 0; i < DBVersions.Length; i++)
                if (string.CompareOrdinal(DBVersions[i], project["DBVersion"].ToString()) > 0)
                {
                    exnDBUpdateMethods[i]();
                    Datastore.ExecScript("Update alcPMProjects Set DBVersion = @DBVersion",
                        new Dictionary<string, object> { { "@DBVersion", DBVersions[i] } });
                }
            ProjGID = project["ProjGID"].ToString();
            return new Guid(ProjGID);
        }
        // Sets each row's Qnt to the sum of the measurement links of the GUID in keyColumn.
        protected void UpdateWBSMeasurementQnts(DataTable table, object txn, string keyColumn)
        {
            var qnts = Datastore.CreateAndLoadDatatable("qnts", "Select WPGID, Sum([Value]) From alcPMMeasurementWPs Group By WPGID", txn)
                .AsEnumerable().ToDictionary(row => row[0].ToString(), row => row[1]);
            foreach (DataRow row in table.Rows)
                if (qnts.TryGetValue(row[keyColumn].ToString(), out object qnt)) row["Qnt"] = qnt;
        }
        // The stand-in's tables are made at their newest shape, so the host's steps have nothing to change.
        protected void exnDBVer1_000To1_001() { }
        protected void exnDBVer1_001To1_002() { }
        protected void exnDBVer1_002To1_003() { }
        protected void exnDBVer1_003To1_004() { }
        protected void exnDBVer1_004To1_005() { }
        protected void exnDBVer1_005To1_006() { }
        protected void exnDBVer1_006To1_007() { }
        protected void exnDBVer1_007To1_008() { }
        protected void exnDBVer1_008To1_009() { }
        protected void exnDBVer1_009To1_010() { }
    }
}
