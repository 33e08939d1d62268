// Stand-in for AMP's own interface library (ampIntfc): what AMP does on its side when a measurement
// is saved, and the rows it holds for an item.
using System;
using System.Collections.Generic;
using System.Data;
using HostServices;
using ILVSLib.Datastores;

namespace ampIntfc
{
    public class ampInterface
    {
        // The measurement's rows are replaced by one row a link, its Value as the length.
        public void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn, object prms, Datastore datastore)
        {
            var key = new Dictionary<string, object> { { "@MSRMNTGID", msrmnt.MSRMNTGID } };
            datastore.ExecScript("Delete From alcPMMeasurementsInterfaceToAMP Where MSRMNTGID = @MSRMNTGID", key, "", txn);
            datastore.ExecScript("Insert Into alcPMMeasurementsInterfaceToAMP (MSRMNTGID, WPGID, [Count], [Width], [Length], Formula) " +
                "Select MSRMNTGID, WPGID, 1, 1, [Value], '' From alcPMMeasurementWPs Where MSRMNTGID = @MSRMNTGID", key, "", txn);
        }
        public DataTable DataOp(Datastore datastore, object txn, object prms)
        {
            return datastore.CreateAndLoadDatatable("alcPMMeasurementsInterfaceToAMP",
                "Select * From alcPMMeasurementsInterfaceToAMP Where WPGID = @WPGID", txn,
                new Dictionary<string, object> { { "@WPGID", new Guid(prms.ToString()) } });
        }
    }
}
