namespace Server76.Logic.ESM.Signatures
{
    /// <summary>Type of a NAVM edge link.</summary>
    public enum NavmeshEdgeLinkType : uint
    {
        /// <summary>The edge joins a triangle of the linked navmesh.</summary>
        InternalTriangle = 0,
    }
}
