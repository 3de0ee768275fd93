using System;
using System.Collections.Generic;
using System.IO;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using Stubs;

namespace Security.Tests
{
    /// <summary>A fresh stand-in database with the schema, and the rows that no entity class writes.</summary>
    internal static class TestDatabase
    {
        public static readonly IList<Guid> None = new List<Guid>();

        public static Access Create()
        {
            Access access = new Access(new SqlServerStandIn());
            // The schema script takes no parameters, so null is passed instead of a Parameters
            // object.
            access.ExecuteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")), null);
            return access;
        }

        public static void Relate(Access access, EntityType leftType, Guid leftId, Guid taskId, bool isRemoved = false)
        {
            Parameters p = new Parameters();
            p.Add("@leftType", leftType.ToString());
            p.Add("@leftId", leftId);
            p.Add("@taskId", taskId);
            p.Add("@isRemoved", isRemoved);
            // The right side is fixed to 'Task', so every row links an entity to a task; the left
            // type is stored as its enum name.
            access.ExecuteCommand("INSERT INTO ItemRelation (CVleftType, CVleftId, CVrightType, CVrightId, CVisRemoved) VALUES (@leftType, @leftId, 'Task', @taskId, @isRemoved)", p);
        }

        public static void Share(Access access, Guid userId, EntityType entityType, Guid entityId)
        {
            Parameters p = new Parameters();
            p.Add("@userId", userId);
            p.Add("@entityType", entityType.ToString());
            p.Add("@entityId", entityId);
            // The share row is always written as not removed.
            access.ExecuteCommand("INSERT INTO SharedEntity (CVuserId, CVentityType, CVentityId, CVisRemoved) VALUES (@userId, @entityType, @entityId, 0)", p);
        }
    }
}
