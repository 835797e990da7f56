namespace SharePoint.Jalvaza.Sandbox.DataViewWebPart
{
    /// <summary>
    /// One data source of the data view, as DataSourcesData holds it in JSON: the list, the web that holds it
    /// (relative to the current web, or empty for the current web), the list's last modification as the web part
    /// last read it, and whether the client may cache its data.
    /// </summary>
    public class JalvazaDataViewDataSource
    {
        public string ListId { get; set; }

        public string WebUrl { get; set; }

        public string Modified { get; set; }

        public bool? CacheOnClient { get; set; }
    }
}
