/*
 * Adapts the projects service to an AMP database whose GRUP and YM rows are mirrored into
 * alcPMWPsInterfaceToAMP, where each row pairs a generated WPGID with an AMPId and a WPType of 1
 * for GRUP or 2 for YM. InitProject checks the database, adds the alc tables if absent, runs the
 * base initialization and then resynchronizes that interface table through UpdateWPsTable. LoadWBS
 * and LoadWBSMeasurementsTree read the tree through UNION queries that give group rows ObjType
 * '0002', WP rows '0003' and measurement rows '00MM', each linked to its parent through
 * ObjParentGID. Schema upgrades add one AMP step to the inherited chain, and measurement saves and
 * data operations go to ampIntfc.ampInterface.
 */
using System;
using System.Linq;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using System.Data;
using HostServices.Service;
using System.Resources;
using System.Reflection;

namespace ampHost
{
    public class ampProjectsHostServices : exnMdbHost.exnMdbProjectsHostServices
    {
        protected override string OpeningParenthesis { get { return "("; } }
        protected override string ClosingParenthesis { get { return ")"; } }
        /// <summary>
        /// Values stored in alcPMWPsInterfaceToAMP.WPType: GroupType marks rows mirrored from GRUP,
        /// and WPType marks rows mirrored from YM.
        /// </summary>
        private int GroupType = 1;
        private int WPType = 2;

        public ampProjectsHostServices(DatastoreSpec dsSpec)
            : base(dsSpec)
        {
        }
        protected override ApplicationMode AppMode { get { return ApplicationMode.AUMPLite; } }
        private ResourceManager RsrcManager
        {
            get
            {
                return new System.Resources.ResourceManager(
                    "ampHost.ampResources",
                    System.Reflection.Assembly.GetExecutingAssembly());
            }
        }
        /// <summary>
        /// Appends the ProjectsDB resource script to the inherited script after a CRLF.
        /// </summary>
        protected override string DBScript
        {
            get
            {
                return base.DBScript + "\r\n" + (string)RsrcManager.GetObject(ProjectsService.ProjectsDB); 
            }
        }
        /// <summary>
        /// Adds the alc tables only when alcPMDrawings is missing, passing a new GUID and the
        /// literal strings code and title; returning true tells InitProject that tables were added.
        /// </summary>
        private bool alcAddTables()
        {
            if (Datastore.TableExists("alcPMDrawings")) return false;
            PrepareMdbDatabase(Guid.NewGuid(), dsSpec.Filename, "code", "title", false, null);
            return true;
        }
        /// <summary>
        /// Init project
        /// </summary>
        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            // A database without BFPOZ is refused before anything is created.
            if (!Datastore.TableExists("BFPOZ")) ilLIB.ThrowExceptionSNH("Not an AMP database");
            if (alcAddTables()) Datastore.ClearSchemaTables();
            base.InitProject(operationId, projGID);
            // The interface table is synced after the base initialization, and the returned GUID
            // is parsed from ProjGID rather than taken from the base result.
            UpdateWPsTable(operationId);
            return new Guid(ProjGID);
        }
        #region import
        #region update version
        /// <summary>
        /// ampDBVer1_006To1_007
        /// </summary>
        protected void ampDBVer1_006To1_007()
        {
            /// in AMP if formula is not empty count of a measurement should be 0 and width, length completely should not be used. 
            Datastore.ExecScript(
                "Update alcPMMeasurementsInterfaceToAMP" +
                " Set [Count] = 0, [Width] = 0, [Length] = 0" +
                " Where (Formula is not null) and (Formula <> '')");
        }
        /// <summary>
        /// Both arrays hold eleven entries. ampDBVer1_006To1_007 sits right after
        /// exnDBVer1_005To1_006, so measurements with a formula get Count, Width and Length zeroed
        /// before the inherited 1.006 to 1.007 step and every later step runs.
        /// </summary>
        protected override void SetDBUpdateInfo()
        {
            // AMP DAtabase versions 
            DBVersions = new string[] {"1.001", "1.002", "1.003", "1.004", "1.005", "1.006", "1.007", "1.008", "1.009", "1.010", "1.011" };
            exnDBUpdateMethods = new exnDBUpdate[] 
            {
                new exnDBUpdate(exnDBVer1_000To1_001),
                new exnDBUpdate(exnDBVer1_001To1_002),
                new exnDBUpdate(exnDBVer1_002To1_003),
                new exnDBUpdate(exnDBVer1_003To1_004),
                new exnDBUpdate(exnDBVer1_004To1_005),
                new exnDBUpdate(exnDBVer1_005To1_006),
                new exnDBUpdate(ampDBVer1_006To1_007),
                new exnDBUpdate(exnDBVer1_006To1_007),
                new exnDBUpdate(exnDBVer1_007To1_008),
                new exnDBUpdate(exnDBVer1_008To1_009),
                new exnDBUpdate(exnDBVer1_009To1_010),
            };
        }
        /// <summary>
        /// This is SQL text, not a value: it builds '(' + code + ') ' + name, so a POZNO of A1 and
        /// a TANIMI of Wall give (A1) Wall. It is spliced into query text that then passes through
        /// string.Format, so it must contain no braces.
        /// </summary>
        private string GetWPDescr
        {
            get { return "'(' + YM.POZNO + ') ' + YM.TANIMI"; }
        }
        /// <summary>
        /// Same pattern for group rows, built from GRUP.GRUPKODU and GRUP.GRUPADI.
        /// </summary>
        private string GetGroupDescr
        {
            get { return "'(' + GRUP.GRUPKODU + ') ' + GRUP.GRUPADI"; }
        }
        #endregion update version
        #region measurements
        /// <summary>
        /// Measurement rows come from alcPMMeasurementWPs links, each a child of its linked WP with
        /// ObjPos from m_MsrmntNoBase, and links to the empty GUID are excluded. A non-null prms is
        /// parsed as a measurement GUID; it limits the result to that measurement, and no WP or
        /// group rows are added.
        /// </summary>
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn=null)
        {
            string WBSItemsSelect = string.Format(
                "Select {0} as WPGID, MSRMNTDescr as WPDescr, '' as WPUnit, CDbl(0) as WPPrice, alcPMMeasurementWPs.WPGID as ObjParentGID, " +
                "'00MM' as ObjType, {1} as ObjPos, Value as Qnt, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID" +
                ", alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, CInt(alcPMMeasurements.MSRMNTType) as MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                "From ((alcPMWPsInterfaceToAMP Inner Join alcPMMeasurementWPs On alcPMWPsInterfaceToAMP.WPGID = alcPMMeasurementWPs.WPGID)" +
                " Inner Join alcPMMeasurements On alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID)" +
                " Where (alcPMMeasurementWPs.WPGID <> {0}) ", GuidToStr(Guid.Empty), m_MsrmntNoBase);
            if (prms != null)
                WBSItemsSelect += string.Format(" and (alcPMMeasurements.MSRMNTGID = {0}) ", GuidToStr(new Guid(prms.ToString())));

            DataTable WBSItemsTable = Datastore.CreateAndLoadDatatable(DataItem.wpsmeasurements.ToString(), WBSItemsSelect, txn);
            // WPDescr is widened to 500 characters and WPGID made writable because every
            // measurement row arrives with the empty GUID as WPGID and gets a fresh one next, so
            // each tree row has its own id.
            WBSItemsTable.Columns["WPDescr"].MaxLength = 500;
            WBSItemsTable.Columns["WPGID"].ReadOnly = false;

            foreach (DataRow wbsItem in WBSItemsTable.Rows) wbsItem["WPGID"] = Guid.NewGuid();
            if (prms == null)
            {
                // The inner Format calls insert the description expressions first, then the outer
                // call fills {0} with the empty GUID, {1} with WPType and {2} with GroupType. A
                // group whose MASTERSNO matches no group row gets a null ObjParentGID through the
                // left join, while a YM row in that situation is dropped by the inner join.
                WBSItemsSelect = string.Format(
                    string.Format(
                        "Select alcPMWPsInterfaceToAMP.WPGID, {0} as WPDescr, '' as WPUnit, CDbl(0) as WPPrice, ", GetGroupDescr) +
                    "groups.WPGID as ObjParentGID, '0002' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, CDbl(0) as Qnt, " +
                    "{0} as MSRMNTGID, {0} as SheetGID, {0} as MSRMNTMCGID, {0} as MSRMNTOwnerGID, 0 as MSRMNTColor, 0 as MeasurementVisible, CInt(0) as MSRMNTType, '' as MSRMNTLabel " +
                    "From ((alcPMWPsInterfaceToAMP" +
                    " Inner Join GRUP On GRUP.SATIRSNO = alcPMWPsInterfaceToAMP.AMPId) " +
                    "Left Outer Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = {2}) as groups" +
                    " On (groups.AMPId = GRUP.MASTERSNO)) "+
                    "Where (alcPMWPsInterfaceToAMP.WPType = {2}) UNION " +
                    string.Format(
                        "Select alcPMWPsInterfaceToAMP.WPGID, {0} as WPDescr, BFPOZ.BIRIMI as WPUnit, BFPOZ.FBAY as WPPrice, ", GetWPDescr) +
                    "groups.WPGID as ObjParentGID, '0003' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, CDbl(0) as Qnt, " +
                    "{0} as MSRMNTGID, {0} as SheetGID, {0} as MSRMNTMCGID, {0} as MSRMNTOwnerGID,0 as MSRMNTColor, 0 as MeasurementVisible, CInt(0) as MSRMNTType, '' as MSRMNTLabel " +
                    "From (((alcPMWPsInterfaceToAMP" +
                    " Inner Join YM On YM.SATIRSNO = alcPMWPsInterfaceToAMP.AMPId) Inner Join BFPOZ On BFPOZ.POZSNO = YM.POZSNO) " +
                    "Inner Join alcPMWPsInterfaceToAMP as groups " +
                    "On (groups.AMPId = YM.MASTERSNO)) Where (alcPMWPsInterfaceToAMP.WPType = {1}) and (groups.WPType = {2})",
                    GuidToStr(Guid.Empty), WPType, GroupType);
                var unassignedWBSItemsTable = Datastore.CreateAndLoadDatatable("wps", WBSItemsSelect, txn);
                // The inherited UpdateWBSMeasurementQnts fills the quantities of the WP and group
                // rows, matching them on WPGID.
                UpdateWBSMeasurementQnts(unassignedWBSItemsTable, null, "WPGID");
                // WP and group rows come first, then measurement rows. CopyToDataTable throws on
                // an empty sequence, so when there are no rows at all the empty WP table is
                // returned instead.
                var wpsAndMeasurements = (from wp in unassignedWBSItemsTable.AsEnumerable() select wp).Concat(
                              from msrmnt in WBSItemsTable.AsEnumerable() select msrmnt);
                if (wpsAndMeasurements.Count() > 0) WBSItemsTable = wpsAndMeasurements.CopyToDataTable<DataRow>();
                else WBSItemsTable = unassignedWBSItemsTable;
            }
            WBSItemsTable.TableName = DataItem.wpsmeasurements.ToString();
            // Only MeasurementVisible, Qnt and WPDescr stay editable.
            ilLIB.SetColumnsToEditable(WBSItemsTable, "MeasurementVisible;Qnt;WPDescr");
            return WBSItemsTable;
        }
        #endregion measurements

        #region wbs
        /// <summary>
        /// prms selects the result: ExportingProject returns alcPMWP rows whose project is the
        /// empty GUID, any other value returns only WP rows, and null returns groups and WPs
        /// together. Every row built here carries the current ProjGID as WPProjGID.
        /// </summary>
        public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            if(prms != null)
            {
                if(prms.ToString() == "ExportingProject") return Datastore.CreateAndLoadDatatable(DataItem.wpswbs.ToString(), string.Format("Select * From alcPMWP Where WPProjGID = {0}", GuidToStr(Guid.Empty)));
                string where = "", WBSItemsSelect;
                var tok = ilLIB.ReadToken("WPGID", prms.ToString(), ";");
                // Without a WPGID token no filter is added, and every WP row whose parent group
                // row exists is returned.
                if(tok != "") where += string.Format(" (alcPMWPsInterfaceToAMP.WPGID = {0})", GuidToStr(new Guid(tok)));
                // In this query {1} is GroupType and {2} is WPType, the reverse of the null-prms
                // query below; keep them apart when editing.
                WBSItemsSelect = string.Format(
                        "Select alcPMWPsInterfaceToAMP.WPGID, " +
                        string.Format("{0} as WPDescr, ", GetWPDescr) +
                        "BFPOZ.BIRIMI as WPUnit, BFPOZ.FBAY as WPPrice, groups.WPGID as ObjParentGID, '0003' as ObjType, " +
                        "alcPMWPsInterfaceToAMP.AMPId as ObjPos, {0} as WPProjGID " +
                        "From (((alcPMWPsInterfaceToAMP" +
                        " Inner Join YM On YM.SATIRSNO = alcPMWPsInterfaceToAMP.AMPId) Inner Join BFPOZ On BFPOZ.POZSNO = YM.POZSNO) " +
                        "Inner Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = {1}) as groups " +
                        "On (groups.AMPId = YM.MASTERSNO)) Where (alcPMWPsInterfaceToAMP.WPType = {2}) {3}",
                              GuidToStr(new Guid(ProjGID)), GroupType, WPType, where != "" ? " and " + where : "");
                return Datastore.CreateAndLoadDatatable(DataItem.wpswbs.ToString(), WBSItemsSelect, txn);
            }
            // Here {1} is WPType and {2} is GroupType; as in LoadWBSMeasurementsTree, group rows
            // left-join their parent group while WP rows require one.
            string WBSSelect = string.Format(
                string.Format("Select alcPMWPsInterfaceToAMP.WPGID, {0} as WPDescr, '' as WPUnit, CDbl(0) as WPPrice, ", GetGroupDescr) +
                "groups.WPGID as ObjParentGID, '0002' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, {0} as WPProjGID " +
                "From ((alcPMWPsInterfaceToAMP" +
                " Inner Join GRUP On GRUP.SATIRSNO = alcPMWPsInterfaceToAMP.AMPId) " +
                "Left Outer Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = {2}) as groups" +
                " On (groups.AMPId = GRUP.MASTERSNO)) "+
                "Where (alcPMWPsInterfaceToAMP.WPType = {2}) UNION " +
                string.Format(
                    "Select alcPMWPsInterfaceToAMP.WPGID, {0} as WPDescr, BFPOZ.BIRIMI as WPUnit, BFPOZ.FBAY as WPPrice, ", GetWPDescr) +
                "groups.WPGID as ObjParentGID, '0003' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, {0} as WPProjGID " +
                "From (((alcPMWPsInterfaceToAMP" +
                " Inner Join YM On YM.SATIRSNO = alcPMWPsInterfaceToAMP.AMPId) Inner Join BFPOZ On BFPOZ.POZSNO = YM.POZSNO) " +
                "Inner Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = {2}) as groups" +
                " On (groups.AMPId = YM.MASTERSNO)) Where (alcPMWPsInterfaceToAMP.WPType = {1})", 
                      GuidToStr(new Guid(ProjGID)), WPType, GroupType);
            return Datastore.CreateAndLoadDatatable(DataItem.wpswbs.ToString(), WBSSelect, txn);
        }
        #endregion wbs

        #region delete
        /// <summary>
        /// Only builds and returns the SQL, which deletes the alcPMmeasurementsInterfaceToAMP rows
        /// of measurements on the given sheet in the current project; the caller runs it.
        /// </summary>
        public override string OnDeleteSheet(Guid sheetGID)
        {
            string sheetQuery = GuidToStr(sheetGID);
            string projQuery = GuidToStr(new Guid(ProjGID));
            string msrmntsSelect = string.Format(
                "(Select MSRMNTGID From alcPMMeasurements Where (MSRMNTDRNGGID = {0}) and (MSRMNTProjGID = {1}))", sheetQuery, projQuery);
            string deleteMeasurements = string.Format(
                "Delete From alcPMmeasurementsInterfaceToAMP Where (MSRMNTGID in {0})", msrmntsSelect);
            return deleteMeasurements;
        }
        #endregion delete

        #region
        /// <summary>
        /// Brings alcPMWPsInterfaceToAMP in line with YM and GRUP: rows whose source row is gone
        /// are deleted, and each source row without a mirror gets one with a new WPGID.
        /// </summary>
        public override void UpdateWPsTable(Guid operationId)
        {
            Datastore.ExecScript(string.Format("Delete From alcPMWPsInterfaceToAMP Where (WPType = {0}) and (AMPId Not In (Select SATIRSNO From YM))", WPType));
            // These two deletes follow the YM cleanup so that links and measurement interface rows
            // left without a WP row are removed as well.
            Datastore.ExecScript(string.Format("Delete From alcPMMeasurementWPs Where WPGID Not In (Select WPGID From alcPMWPsInterfaceToAMP Where WPType = {0})", WPType));
            Datastore.ExecScript(string.Format("Delete From alcPMMeasurementsInterfaceToAMP Where WPGID Not In (Select WPGID From alcPMWPsInterfaceToAMP Where WPType = {0})", WPType));
            DataTable posTable = Datastore.CreateAndLoadDatatable("temp", string.Format("Select SATIRSNO From YM Where SATIRSNO Not In (Select AMPId From alcPMWPsInterfaceToAMP Where WPType = {0})", WPType));
            if (posTable.Rows.Count > 0) // no need to fill alcPMWPsInterfaceToAMP.Description
            {
                // Loaded to supply the table's columns for NewRow; the new rows are then written
                // through commands keyed on WPGID.
                DataTable WBSInterfaceTable = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToAMP", "Select * From alcPMWPsInterfaceToAMP Where AMPId = 0");
                foreach (DataRow poz in posTable.Rows)
                {
                    DataRow newRow = WBSInterfaceTable.NewRow();
                    newRow["WPGID"] = Guid.NewGuid();
                    newRow["AMPId"] = poz["SATIRSNO"];
                    newRow["WPType"] = WPType;
                    WBSInterfaceTable.Rows.Add(newRow);
                }
                Datastore.UpdateDB(WBSInterfaceTable, "alcPMWPsInterfaceToAMP", Datastore.GetCommands(WBSInterfaceTable, "alcPMWPsInterfaceToAMP", "WPGID"));
            }
            // Group rows are cleaned and added the same way, but no link tables are touched for
            // them.
            Datastore.ExecScript(string.Format("Delete From alcPMWPsInterfaceToAMP Where (WPType = {0}) and (AMPId Not In (Select SATIRSNO From GRUP))", GroupType));
            posTable = Datastore.CreateAndLoadDatatable("temp", string.Format("Select SATIRSNO From GRUP Where SATIRSNO Not In (Select AMPId From alcPMWPsInterfaceToAMP Where WPType = {0})", GroupType));
            if (posTable.Rows.Count > 0) // no need to fill alcPMWPsInterfaceToAMP.Description
            {
                DataTable WBSInterfaceTable = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToAMP", "Select * From alcPMWPsInterfaceToAMP Where AMPId = 0");
                foreach (DataRow poz in posTable.Rows)
                {
                    DataRow newRow = WBSInterfaceTable.NewRow();
                    newRow["WPGID"] = Guid.NewGuid();
                    newRow["AMPId"] = poz["SATIRSNO"];
                    newRow["WPType"] = GroupType;
                    WBSInterfaceTable.Rows.Add(newRow);
                }
                Datastore.UpdateDB(WBSInterfaceTable, "alcPMWPsInterfaceToAMP", Datastore.GetCommands(WBSInterfaceTable, "alcPMWPsInterfaceToAMP", "WPGID"));
            }
        }
        #endregion
        #region save
        /// <summary>
        /// A new ampIntfc.ampInterface is created for each save and given this Datastore.
        /// </summary>
        public override void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn)
        {
            var ampIntf = new ampIntfc.ampInterface();
            ampIntf.AfterMeasurementSave(projectDomain, msrmnt, txn, null, Datastore);
        }
        #endregion save
        #region data op
        /// <summary>
        /// Delegates to a new ampIntfc.ampInterface, passing this Datastore and prms.
        /// </summary>
        public override System.Data.DataTable DataOp(object prms)
        {
            var ampIntf = new ampIntfc.ampInterface();
            return ampIntf.DataOp(Datastore, null, prms);
        }
        #endregion data op
        #endregion import
    }
}
