/*
 * Builds OLE DB connection strings and folder paths from appSettings entries, so moving a database
 * or folder needs only a configuration change.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;

namespace FastPACSAdmin.Helpers
{
    public static class ConnectionStringHelper
    {

        public static string GetDICOMdBaseConnectionString()
        {
            return String.Format("Provider=VFPOLEDB.1;Data Source={0};Collating Sequence=MACHINE", ConfigurationManager.AppSettings["ConquestDBPath"]);
        }

        public static string GetDICOMAccessDBConnectionString()
        {
            return String.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}", ConfigurationManager.AppSettings["DioStorageDBPath"]);
        }

        /// <summary>
        /// String.Format turns a missing key into an empty string rather than null, so these
        /// getters never return null.
        /// </summary>
        public static string GetConquestDicomRootFolder()
        {
            return String.Format("{0}", ConfigurationManager.AppSettings["DICOMFolder"]);
        }

        public static string GetDioStorageDicomRootFolder()
        {
            return String.Format("{0}", ConfigurationManager.AppSettings["DICOMDioFolder"]);
        }

        public static string GetConquestDGatePath()
        {
            return String.Format("{0}", ConfigurationManager.AppSettings["ConquestDGatePath"]);
        }
    }
}
