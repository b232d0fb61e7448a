namespace ValneRa.Server
{
    /// <summary>
    ///     Contains Data about an availabe update.
    /// </summary>
    public class UpdateData
    {
        /// <summary>
        /// Values are copied unchanged from the service reply; any may be empty.
        /// </summary>
        public string DownloadLink { get; set; }

        public string InfoLink { get; set; }

        public string FileHashCode { get; set; }

        public string NextVersion { get; set; }
    }
}
