// Stand-in for the host program's framework (HostServices): the service base classes that the
// plug-in derives from and the types that the host hands in.
using System;
using System.Collections.Generic;
using System.Data;
using ILVSLib;
using ILVSLib.Datastores;

namespace HostServices
{
    public class DatastoreSpec
    {
        // ServiceSpecificFlags holds "Name=Value;" tokens: HostApp, UserId, EmbeddedInAMP.
        public string Filename, ProjectsDBPassword, ServiceSpecificFlags;
    }
    public enum ApplicationMode { AUMPLite }
    public enum DataItem { wpsmeasurements, wpswbs }
    public interface IProjectDomain
    {
    }
    public interface IMeasurement
    {
        Guid MSRMNTGID { get; }
    }
    public abstract class ApplicationManagementService
    {
        public const string UsersDB = "UsersDB";
        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;

        protected ApplicationManagementService(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
        }
        public abstract Datastore Datastore { get; }
        protected Datastore ControlAccessDatastore { get { return Datastore; } }
        public abstract string GuidToStr(Guid guid);
        protected abstract void AutoUserLogIn(string userCode);
        protected abstract object StartObjectsTrans(bool setGlobalLock);
        protected abstract void CommitObjectsTrans(object txn, bool removeGlobalLock);
        protected abstract void RollbackObjectsTrans(object txn, bool removeGlobalLock);
        public abstract void UserLogout();
        public abstract void UserIsAlive();
        public abstract void DeleteInactiveUsers();
        public virtual void Initialize()
        {
        }
        public object StartObjectsTransaction(bool setGlobalLock)
        {
            return StartObjectsTrans(setGlobalLock);
        }
        public void CommitObjectsTransaction(object txn)
        {
            CommitObjectsTrans(txn, true);
        }
        public void RollbackObjectsTransaction(object txn)
        {
            RollbackObjectsTrans(txn, true);
        }
        // The lock row is written inside txn, so the engine keeps its write lock on the users file
        // until the transaction ends.
        protected void SetGlobalLock(object txn)
        {
            ControlAccessDatastore.ExecScript("Insert Into alcObjectsInUse (UserId, ObjGID) Values (@UserId, @ObjGID)",
                new Dictionary<string, object> { { "@UserId", ilLIB.AppFlags.UserGID }, { "@ObjGID", Guid.Empty } }, "", txn);
        }
        protected void RemoveGlobalLock(object txn)
        {
            ControlAccessDatastore.ExecScript("Delete From alcObjectsInUse Where ObjGID = @ObjGID",
                new Dictionary<string, object> { { "@ObjGID", Guid.Empty } }, "", txn);
        }
    }
}

namespace HostServices.Service
{
    public abstract class ProjectsService
    {
        public const string ProjectsDB = "ProjectsDB";
        public abstract Guid InitProject(Guid operationId, Guid projGID);
        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadWBS(Guid operationId, object prms, object txn = null);
        public abstract string OnDeleteSheet(Guid sheetGID);
        public abstract void UpdateWPsTable(Guid operationId);
        public abstract void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn);
        public abstract DataTable DataOp(object prms);
    }
}
