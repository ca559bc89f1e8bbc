namespace forever.Networking.Assets
{
    /// <summary>Outcome of one chunk handed to an asset assembler.</summary>
    public enum ItemAssetMetadataStatus
    {
        /// <summary>More chunks are awaited; the transfer keeps running.</summary>
        Incomplete,
        Complete,
        Failed
    }
}
