using System.Configuration;

namespace DAL
{
    public enum EnumProviders { SQLServer, SQLite, Other }

    public class DataAccess
    {
        // The provider of the connection string named "ConnectionString" in the application's
        // config; any other provider, or none, is Other.
        public EnumProviders Provider
        {
            get
            {
                ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["ConnectionString"];
                switch (cs == null ? null : cs.ProviderName)
                {
                    case "System.Data.SqlClient":
                        return EnumProviders.SQLServer;
                    case "System.Data.SQLite":
                        return EnumProviders.SQLite;
                    default:
                        return EnumProviders.Other;
                }
            }
        }
    }
}
