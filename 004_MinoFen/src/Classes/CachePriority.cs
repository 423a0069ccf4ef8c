namespace MinoFen.Classes
{
    /// <summary>
    ///     Cache Priority
    /// </summary>
    public enum CachePriority
    {
        /// <summary>
        /// Items with this priority may be removed from the cache.
        /// </summary>
        Default,
        NotRemovable
    }
}
