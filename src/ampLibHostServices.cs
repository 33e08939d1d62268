/*
 * Points the inherited library service at the directory of the HostApp path from the service
 * flags, or at the application folder when that token is absent.
 */
using HostServices;

namespace ampHost
{
    public class ampLibHostServices : exnMdbHost.exnMdbLibHostServices
    {
        public ampLibHostServices(DatastoreSpec dsSpec)
            : base(dsSpec)
        {
        }
        protected override string LibFolder
        {
            get
            {
                string fullLibPath = ILVSLib.ilLIB.ReadToken("HostApp", dsSpec.ServiceSpecificFlags, ";");
                if(!string.IsNullOrEmpty(fullLibPath)) return System.IO.Path.GetDirectoryName(fullLibPath);
                else return ILStandardLIB.ilStandardLIB.ApplicationFolder;
            }
        }
    }
}
