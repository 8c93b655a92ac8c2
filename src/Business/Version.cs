namespace Draveno.Cyrovel.Websbor.OfflineApplication.Business.Business
{
    /// <summary>
    /// A row of the VERSION table: the program version (Major, Minor, Update = build) and the
    /// structure version (DbVersion) the database was last brought to. One row is flagged IsLatest.
    /// </summary>
    public class Version
    {
        public virtual int Id { get; set; }

        public virtual int Major { get; set; }

        public virtual int Minor { get; set; }

        public virtual int Update { get; set; }

        public virtual int DbVersion { get; set; }

        public virtual bool IsLatest { get; set; }
    }
}
