namespace Draveno.Cyrovel.Websbor.OfflineApplication.Business.Data
{
    /// <summary>
    /// A database on a Firebird server reached over the network.
    /// </summary>
    public class FbNetworkInitializer : FbBaseInitializer
    {
        public FbNetworkInitializer(string connectionString, bool showSql)
            : base(connectionString, showSql)
        {
        }
    }
}
