using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// A message from the dispatch server, keyed by the server's id; DateTime is its time as the
    /// server wrote it.
    /// </summary>
    [Table("Messages")]
    public class AppMessageModel
    {
        [PrimaryKey]
        public long id { get; set; }
        public string Message { get; set; } = "";
        public string DateTime { get; set; } = "";
        public bool Sync { get; set; }
    }
}
