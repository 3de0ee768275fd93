using System;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>A reference to any entity a task can be linked to.</summary>
    public class EntityBase
    {
        public Guid Id { get; set; }
        public EntityType EntityType { get; set; }
    }

    /// <summary>The names stored and compared in CVleftType, CVrightType and CVentityType.</summary>
    public enum EntityType
    {
        Task,
        Contact,
        Company,
        Project
    }

    /// <summary>The search-index state of a row, stored by name in CVindexUpdate.</summary>
    public enum DBIndexUpdateMethod
    {
        Requested,
        Updated,
        Deleted
    }
}
