/*
 * Reads and changes tasks and their assignee, attachment and history rows through EntityDao and
 * Access, and builds the SQL that lists tasks by type, priority, status, user, related entity or
 * sharing. Most list methods follow one pattern. Each non-empty Guid list becomes an IN clause of
 * quoted values, and an empty one stays the always-true 1=1. The pieces are then joined with AND
 * into a query over Task left-joined to TaskAssignee. Other methods set or read the CVIndexUpdate
 * marker on tasks, and a summary counts distinct tasks per status property for a set of users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.ServerCluster.Task
{
    /// <summary>
    /// Static helpers over StandardOps&lt;Task&gt;. None of them keep state between calls, and each
    /// takes the Access it runs against.
    /// </summary>
    public class TaskOps : StandardOps<Task>
    {
        /// <summary>
        /// Returns only the user ids of assignee rows that are still active (CVisRemoved=0) for the
        /// task. An unknown task id simply matches no rows.
        /// </summary>
        public static IList<Guid> GetTaskAssignees(Access access, Guid taskId)
        {
            Parameters p = new Parameters();
            p.Add("@taskId", taskId);
            IList<Guid> assignees = EntityDao.LoadAll<Guid>(access,
                    "SELECT CVuserId FROM TaskAssignee WHERE CVtaskId = @taskId AND CVisRemoved=0",
                    p);
            return assignees;
        }
        /// <summary>
        /// Selects every column of the task's active attachment rows and lets EntityDao map them to
        /// TaskAttachment objects.
        /// </summary>
        public static IList<TaskAttachment> GetTaskAttachments(Access access, Guid taskId)
        {
            Parameters p = new Parameters();
            p.Add("@taskId", taskId);
            IList<TaskAttachment> attachments = EntityDao.LoadAll<TaskAttachment>(access,
                    "SELECT * FROM TaskAttachment WHERE CVtaskId = @taskId AND CVisRemoved=0",
                    p);
            return attachments;
        }
        /// <summary>
        /// Builds the assignee row from just the two ids and hands it to EntityDao to insert. This
        /// method does not look for an existing row for the same pair first.
        /// </summary>
        public static void AssignTaskToUser(Access access, Guid taskId, Guid userId)
        {
            TaskAssignee taskAssignee = new TaskAssignee();
            taskAssignee.TaskId = taskId;
            taskAssignee.UserId = userId;

            EntityDao<TaskAssignee>.Insert(access, taskAssignee);
        }
        public static void InsertAttachment(Access access, TaskAttachment attachment)
        {
            EntityDao<TaskAttachment>.Insert(access, attachment);
        }

        public static void DeleteAttachment(Access access, TaskAttachment attachment)
        {
            EntityDao<TaskAttachment>.Delete(access, attachment);
        }

        /// <summary>
        /// Loads the task's active assignee rows and deletes them one at a time, so each row goes
        /// through the same EntityDao Delete path as a single removal. If there are no active rows,
        /// the loop does nothing.
        /// </summary>
        public static void ClearTaskAssignees(Access access, Guid taskId)
        {
            Parameters p = new Parameters();
            p.Add("@taskId", taskId);
            IList<TaskAssignee> assignees = EntityDao<TaskAssignee>.LoadAll(access,
                    "SELECT * FROM TaskAssignee WHERE CVtaskId = @taskId AND CVisRemoved=0",
                    p);
            foreach (TaskAssignee a in assignees)
            {
                EntityDao<TaskAssignee>.Delete(access, a);
            }
        }

        /// <summary>
        /// Returns every history row for the task, oldest change first by CVmodifiedOn. Unlike the
        /// assignee and attachment reads, it has no CVisRemoved condition.
        /// </summary>
        public static IList<TaskHistory> GetTaskHistory(Access access, Guid taskId)
        {
            Parameters p = new Parameters();
            p.Add("@taskId", taskId);
            IList<TaskHistory> history = EntityDao<TaskHistory>.LoadAll(access,
                    "SELECT * FROM TaskHistory WHERE CVtaskId = @taskId ORDER BY CVmodifiedOn",
                    p);
            return history;
        }

        /// <summary>
        /// Lists open tasks, meaning below 100 percent complete and not removed, ordered by end
        /// date, with topNumber passed to LoadAll alongside the query. Each list narrows the result
        /// only when it is non-empty, and a null list throws from Any.
        /// </summary>
        public static IList<Task> ReadAllFiltered(Access access, IList<Guid> types, IList<Guid> priorities, IList<Guid> statuses, IList<Guid> users,int topNumber)
        {            
            // Each filter starts as 1=1 so the four AND slots in the query stay valid SQL when a
            // list is empty, which leaves that dimension unfiltered.
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";
            string userFilter = "1=1";

            // Example: types holding g1 and g2 gives T.CVtype IN ('g1', 'g2'), with each Guid
            // written in its default string form and wrapped in single quotes.
            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));

            // A task matches if any listed user is an active assignee of it or its owner. The
            // repeated {0} fills both IN clauses from the same value list.
            if (users.Any())
                userFilter = string.Format("(TA.CVuserId IN ({0}) OR T.CVownerId IN ({0}))", string.Join(", ", users.Select(x => string.Format("'{0}'", x.ToString())).ToArray()));
            
            // The left join keeps tasks with no active assignee, so the owner test can still match
            // them. DISTINCT folds the one row per assignee back to one row per task.
            string q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVPercentComplete < 100) AND (T.CVIsRemoved = 0) AND {0} AND {1} AND {2} AND {3}
                  ORDER BY T.CVEndDate", typeFilter, priorityFilter, statusFilter, userFilter);

            IList<Task> tasks = EntityDao<Task>.LoadAll(access, topNumber, q);
            return tasks;
        }
        public static IList<Task> ReadAllFiltered(Access access, IList<Guid> types, IList<Guid> priorities, IList<Guid> statuses, IList<Guid> users, DateTime fromTimestamp)
        {
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";
            string userFilter = "1=1";

            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (users.Any())
                userFilter = string.Format("(TA.CVuserId IN ({0}) OR T.CVownerId IN ({0}))", string.Join(", ", users.Select(x => string.Format("'{0}'", x.ToString())).ToArray()));

            string q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE T.CVIsRemoved = 0 AND {0} AND {1} AND {2} AND {3} AND (T.CVtimestamp > @modified)
                ", typeFilter, priorityFilter, statusFilter, userFilter);

            Parameters p = new Parameters();
            p.Add("@modified", fromTimestamp);
            IList<Task> tasks = EntityDao<Task>.LoadAll(access, q, p);
            return tasks;           
        }

        /// <summary>
        /// Works like the timestamp overload, but keeps only tasks where the given user has an
        /// active assignee row. Being the owner alone does not qualify a task.
        /// </summary>
        public static IList<Task> ReadAllFilteredAssignedToMe(Access access, IList<Guid> types, IList<Guid> priorities, IList<Guid> statuses, Guid userId, DateTime fromTimestamp)
        {
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";
            
            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));

            // Testing TA.CVuserId in WHERE drops the null-assignee rows that the left join adds
            // for unassigned tasks, so only tasks with a matching assignee row remain.
            string userFilter = string.Format("(TA.CVuserId = '{0}')", userId);

            string q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE T.CVIsRemoved = 0 AND {0} AND {1} AND {2} AND {3} AND (T.CVtimestamp > @modified)
                ", typeFilter, priorityFilter, statusFilter, userFilter);

            Parameters p = new Parameters();
            p.Add("@modified", fromTimestamp);
            IList<Task> tasks = EntityDao<Task>.LoadAll(access, q, p);
            return tasks;
        }
        /// <summary>
        /// Returns tasks owned by the user and changed after fromTimestamp, whoever is assigned to
        /// them.
        /// </summary>
        public static IList<Task> ReadAllFilteredCreatedByMe(Access access, IList<Guid> types, IList<Guid> priorities, IList<Guid> statuses, Guid userId, DateTime fromTimestamp)
        {
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";

            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));

            string userFilter = string.Format("(T.CVownerId = '{0}')", userId);

            // This join has no CVisRemoved condition. The WHERE clause tests only T columns and
            // DISTINCT collapses the repeats, so the joined assignee rows do not change which
            // tasks come back.
            string q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId
                  WHERE T.CVIsRemoved = 0 AND {0} AND {1} AND {2} AND {3} AND (T.CVtimestamp > @modified)
                ", typeFilter, priorityFilter, statusFilter, userFilter);

            Parameters p = new Parameters();
            p.Add("@modified", fromTimestamp);
            IList<Task> tasks = EntityDao<Task>.LoadAll(access, q, p);
            return tasks;
        }
        /// <summary>
        /// Returns tasks the user reaches through sharing: tasks related in ItemRelation to a
        /// contact, company or project shared with the user in sharedentity. Results are limited to
        /// tasks changed after fromTimestamp, not owned by the user and not actively assigned to
        /// them.
        /// </summary>
        public static IList<Task> ReadAllFilteredSharedToMe(Access access, IList<Guid> types,IList<Guid> priorities, IList<Guid> statuses, Guid userId, DateTime fromTimestamp)
        {
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";

            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));


            // userFilter here holds a whole batch. It first fills temp table #TaskItem with the
            // right-hand ids of active ItemRelation rows whose right side is a Task and whose left
            // side is a shared entity of the matching type. It then selects from Task and finally
            // drops the table. The type, priority and status filters fill slots 0 to 2, and
            // @userId and @modified come from parameters.
            string userFilter = string.Format(@"  SELECT distinct CVrightId
                    INTO #TaskItem
                    FROM  ItemRelation where  CVisRemoved=0 and CVrightType='Task' and 
	                ( 
	                    (CVleftType = 'Contact' and
	                    CVleftId in 
	                    (select CVentityId from sharedentity
	                    where CVuserId=@userId and CVentityType='Contact' and CVisRemoved=0))
	  
                    or  
		                (CVleftType = 'Company' and
                        CVleftId in 
                        (select CVentityId from sharedentity
                        where CVuserId=@userId and CVentityType='Company'and CVisRemoved=0))
                    or
		                (CVleftType = 'Project' and
                        CVleftId in 
                        (select CVentityId from sharedentity
                        where CVuserId=@userId and CVentityType='Project'and CVisRemoved=0)))

                    
                    SELECT DISTINCT T.*
                    FROM Task T                    
                    WHERE T.CVIsRemoved = 0 AND {0} AND {1} AND {2} AND (T.CVtimestamp > @modified)
                    and t.CVownerId <> @userId
				    and T.cvid in
				    (
					    select distinct cvrightid from #TaskItem
				    ) 
                    and T.CVid not in 
					(
					    select CVtaskId from TaskAssignee where TaskAssignee.CVuserId = @userId and TaskAssignee.CVisRemoved = 0
					)

                    DROP TABLE #TaskItem 
                ", typeFilter, priorityFilter, statusFilter);

            // @userId appears several times in the batch but is bound once here, alongside
            // @modified.
            Parameters p = new Parameters();
            p.Add("@modified", fromTimestamp);
            p.Add("@userId", userId);
            IList<Task> tasks = EntityDao<Task>.LoadAll(access, userFilter, p);
            return tasks;
        }
        /// <summary>
        /// Returns tasks related to entity through an active ItemRelation row with the entity on
        /// the left and a task on the right, further narrowed by the four lists. latestNumber uses
        /// int.MinValue as the marker for no count.
        /// </summary>
        public static IList<Task> ReadAllFilteredQuery(Access access, IList<Guid> types, IList<Guid> priorities, IList<Guid> statuses, IList<Guid> users, EntityBase entity, EntityBase parentEntity, int latestNumber = int.MinValue)
        {
            string typeFilter = "1=1";
            string priorityFilter = "1=1";
            string statusFilter = "1=1";
            string userFilter = "1=1";

            if (types.Any())
                typeFilter = string.Format("T.CVtype IN ({0})", string.Join(", ", types.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (priorities.Any())
                priorityFilter = string.Format("T.CVpriority IN ({0})", string.Join(", ", priorities.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (statuses.Any())
                statusFilter = string.Format("T.CVstatus IN ({0})", string.Join(", ", statuses.Select(x => string.Format("'{0}'", x)).ToArray()));

            if (users.Any())
                userFilter = string.Format("(TA.CVuserId IN ({0}) OR T.CVownerId IN ({0}))", string.Join(", ", users.Select(x => string.Format("'{0}'", x.ToString())).ToArray()));
            
            // Query for the entity-only case. It is replaced below when a parent entity is given.
            string q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVIsRemoved = 0) AND {0} AND {1} AND {2} AND {3} AND T.CVid IN 
                       (SELECT		T.CVid
                        FROM		Task T, itemRelation A
                        WHERE	    A.CVleftType=@entityType AND A.CVleftId=@entityId AND
                                    A.CVisRemoved=0 AND A.CVrightType = 'Task' AND
                                    T.CVid=A.CVrightId)
                ", typeFilter, priorityFilter, statusFilter, userFilter);
            Parameters p = new Parameters();
            // With a parent, the task must be linked to both entities. Relation row A belongs to
            // the parent and B to the entity, and both must point at the same task id.
            if (parentEntity != null)
            {
                q = string.Format(@"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVIsRemoved = 0) AND {0} AND {1} AND {2} AND {3} AND T.CVid IN 
                       (SELECT		T.CVid
                        FROM		Task T, itemRelation A, itemRelation B
                        WHERE		A.CVleftType=@parentType AND A.CVleftId=@parentId AND
                                    A.CVisRemoved=0 AND A.CVrightType = 'Task' AND
                                    B.CVleftType=@entityType AND B.CVleftId=@entityId AND
                                    B.CVisRemoved=0 AND B.CVrightType = 'Task' AND
                                    T.CVid=A.CVrightId AND T.CVid=B.CVrightId)
                ", typeFilter, priorityFilter, statusFilter, userFilter);
                p.Add("@parentType", parentEntity.EntityType.ToString());
                p.Add("@parentId", parentEntity.Id);

            }
            // The entity parameters are bound in both cases, since both query texts use them. The
            // entity type is sent as its ToString form to be compared with CVleftType.
            p.Add("@entityType", entity.EntityType.ToString());
            p.Add("@entityId", entity.Id);
            // Without a count, the rows come back in no set order. With one, ORDER BY is appended
            // after the subquery's closing parenthesis so the newest timestamps come first, and
            // latestNumber is passed to LoadAll; for example, 5 passes 5 with the descending
            // query.
            if (latestNumber == int.MinValue)
            {
                IList<Task> tasks = EntityDao<Task>.LoadAll(access, q, p);
                return tasks;
            }
            else
            {
                q += " ORDER BY T.CVtimestamp DESC";
                IList<Task> tasks = EntityDao<Task>.LoadAll(access, latestNumber, q, p);
                return tasks;
            }
        }
        /// <summary>
        /// Runs Queries.Task.UpdateIndexFieldQuery with the task id and the name of
        /// DBIndexUpdateMethod.Requested bound as strings and Guid parameters.
        /// </summary>
        public static void ReadyIndex(Access access, Guid id)
        {
            string sql = Queries.Task.UpdateIndexFieldQuery;
            Parameters p = new Parameters();
            p.Add("@id", id);
            p.Add("@indexUpdate", DBIndexUpdateMethod.Requested.ToString());
            access.ExecuteCommand(sql, p);
        }

        /// <summary>
        /// Returns up to 100 non-removed tasks whose CVIndexUpdate equals the given method's name,
        /// so a caller working through many marked tasks gets them in batches of at most 100. The
        /// read runs inside a MeasureExecutionTime labelled with the method, which is disposed when
        /// the return leaves the using block.
        /// </summary>
        public static IEnumerable<Task> ReadAllByIndex(Access access, DBIndexUpdateMethod indexUpdate)
        {
            using (MeasureExecutionTime measure = new MeasureExecutionTime(string.Format("ReadAllTaskByIndex:{0}", indexUpdate)))
            {
            Parameters p = new Parameters();
            p.Add("@indexUpdate", indexUpdate.ToString());
            return EntityDao<Task>.LoadAll(access, @"SELECT DISTINCT TOP 100 T.*
                  FROM Task T
                  WHERE T.CVIndexUpdate = @indexUpdate AND T.CVIsRemoved = 0
                ", p);
            }
        }

        /// <summary>
        /// Runs Queries.Task.UpdateIndexField with the Deleted marker for the task, then calls
        /// Delete with the id. The marker write is therefore issued before the delete.
        /// </summary>
        public static void RemoveTask(Access access, Guid taskId)
        {
            string sql = Queries.Task.UpdateIndexField;
            Parameters p = new Parameters();
            p.Add("@id", taskId);
            p.Add("@indexUpdate", DBIndexUpdateMethod.Deleted.ToString());
            access.ExecuteCommand(sql, p);
            EntityDao<Task>.Delete(access, taskId);
        }
        /// <summary>
        /// Binds the Requested and Updated names as two separate parameters for the stored query
        /// and returns the Guids it selects.
        /// </summary>
        public static IList<Guid> GetAllRequireIndexTaskIds(Access access)
        {
            string sql = Queries.Task.GetAllRequireIndexTaskIdsQuery;
            Parameters p = new Parameters();
            p.Add("@indexUpdate1", DBIndexUpdateMethod.Requested.ToString());
            p.Add("@indexUpdate2", DBIndexUpdateMethod.Updated.ToString());
            return EntityDao.LoadAll<Guid>(access, sql, p);
        }
        /// <summary>
        /// For each status-type TaskProperty, counts the distinct tasks with that status that are
        /// assigned to or owned by any of userIds. An empty array counts tasks for all users. Tasks
        /// whose CVIsRemoved is NULL are counted too, and one query runs per status property.
        /// </summary>
        public static IDictionary<string,double> GetTaskStatusSummary(Access access, Guid[] userIds)
        {
            string userFilter = "1=1";
            if (userIds.Any())
                userFilter = string.Format("(TA.CVuserId IN ({0}) OR T.CVownerId IN ({0}))",string.Join(", ", userIds.Select(x=> string.Format("'{0}'",x)).ToArray()));

            string query = string.Format(@"SELECT COUNT(DISTINCT T.CVid)
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVStatus = @propertyId) AND(T.CVIsRemoved IS NULL OR T.CVIsRemoved = 0) AND {0}", userFilter);

            // Keys are property names, not ids, so statuses that share a name are summed. For
            // example, two Status properties both named Open with counts 3 and 2 give Open = 5.
            Dictionary<string, double> summaryList = new Dictionary<string, double>();
            foreach (TaskProperty prop in StandardOps<TaskProperty>.ReadAll(access).Where(p => p.PropertyType == TaskPropertyType.Status))
            {
                Parameters p = new Parameters();
                p.Add("@propertyId", prop.Id);
                // Each task counts once, however many assignee rows it has, and a task with no
                // assignees counts once too.
                int count = EntityDao.Load<int>(access, query, p);
                if (!summaryList.ContainsKey(prop.Name))
                    summaryList.Add(prop.Name, count);
                else
                    summaryList[prop.Name] += count;

            }
            return summaryList;
        }
    }
}
