/*
 * Holds the SQL text for reading and updating tasks and their templates, a check for whether a
 * task property is still referenced, and the task row type. Queries containing {0} to {3} are
 * format strings, and each placeholder must be replaced with a SQL condition before the text is
 * run. Most reads skip rows flagged CVisRemoved. TaskPropertyOps.IsUsed binds one id and runs
 * NumTasksUsingProperty through EntityDao.
 */
namespace PELDEBEX.ServerCluster.Task 
{
	using System;
	using PELDEBEX.ServerCluster.Common;
	using PELDEBEX.ServerCluster.Database;

	public class Queries
	{
		public class Task
		{
            /// <summary>
            /// One parameter is compared with the status, priority and type columns, so a property
            /// id is found in any of these roles. COUNT(*) counts rows, so a task matching in two
            /// columns still adds one. Removed tasks are not filtered out.
            /// </summary>
            public const string NumTasksUsingProperty = @"SELECT COUNT(*) FROM Task T WHERE T.CVStatus = @taskPropertyId OR T.CVPriority = @taskPropertyId OR T.CVType = @taskPropertyId";

			public static string UpdateIndexField = "UPDATE Task SET CVindexUpdate = @indexUpdate WHERE CVid = @id";
            public static readonly string UpdateIndexFieldQuery = "UPDATE Task SET CVindexUpdate = @indexUpdate WHERE CVid = @id";

            public const string GetTaskAssignees = "SELECT CVuserId FROM TaskAssignee WHERE CVtaskId = @taskId AND CVisRemoved=0";
            public const string LoadAllTaskAttachmentByTaskId = "SELECT * FROM TaskAttachment WHERE CVtaskId = @taskId AND CVisRemoved=0"; 
            public const string LoadAllTaskAssigneeByTaskId = "SELECT * FROM TaskAssignee WHERE CVtaskId = @taskId AND CVisRemoved=0";
            /// <summary>
            /// Unlike the neighbouring loads, this one does not filter on CVisRemoved, and it
            /// returns the history oldest first by CVmodifiedOn.
            /// </summary>
            public const string LoadAllTaskHistoryByTaskId = "SELECT * FROM TaskHistory WHERE CVtaskId = @taskId ORDER BY CVmodifiedOn";

			public const string ReadAllFiltered = @"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE T.CVIsRemoved = 0 AND {0} AND {1} AND {2} AND {3} AND (T.CVtimestamp > @modified)
                ";
			public const string ReadAllFilteredShared = @"  SELECT distinct CVrightId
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
                ";

			/// <summary>
			/// Tasks at 100 percent complete are excluded. The rest are sorted by CVEndDate,
			/// earliest first. The text itself sets no row limit.
			/// </summary>
			public const string ReadAllFilteredTopNumberByDueDate = @"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVPercentComplete < 100) AND (T.CVIsRemoved = 0) AND {0} AND {1} AND {2} AND {3}
                  ORDER BY T.CVEndDate";

			public const string ReadAllFilteredQuery = @"SELECT DISTINCT T.*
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
                ";

			public const string ReadAllFilteredQuery2 = @"SELECT DISTINCT T.*
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVIsRemoved = 0) AND {0} AND {1} AND {2} AND {3} AND T.CVid IN 
                       (SELECT		T.CVid
                        FROM		Task T, itemRelation A
                        WHERE	    A.CVleftType=@entityType AND A.CVleftId=@entityId AND
                                    A.CVisRemoved=0 AND A.CVrightType = 'Task' AND
                                    T.CVid=A.CVrightId)
                ";

			/// <summary>
			/// TOP 100 caps each read, so a caller that wants every task in an index state has to
			/// read repeatedly.
			/// </summary>
			public const string ReadAllByIndex = @"SELECT DISTINCT TOP 100 T.*
                  FROM Task T
                  WHERE T.CVIndexUpdate = @indexUpdate AND T.CVIsRemoved = 0
                ";

			/// <summary>
			/// Returns ids of tasks in either of two index states that are the right side of at
			/// least one live ItemRelation row. UNION drops duplicates, so if both parameters hold
			/// the same value, each id appears once.
			/// </summary>
			public static string GetAllRequireIndexTaskIdsQuery =
                @"SELECT CVid
                    FROM Task
                    WHERE CVindexUpdate=@indexUpdate1 AND CVid IN
                    (
                        SELECT CVrightId FROM ItemRelation WHERE CVrightType='Task' AND CVisRemoved=0
                    )
                UNION
                SELECT CVid
                    FROM Task
                    WHERE CVindexUpdate=@indexUpdate2 AND CVid IN
                    (
                        SELECT CVrightId FROM ItemRelation WHERE CVrightType='Task' AND CVisRemoved=0
                    )";

            /// <summary>
            /// A task with several assignees is counted once, and removed assignee rows are not
            /// joined.
            /// </summary>
            public const string GetTaskStatusCount = @"SELECT COUNT(DISTINCT T.CVid)
                  FROM Task T
                  LEFT OUTER JOIN TaskAssignee TA ON T.CVid = TA.CVTaskId AND TA.CVisRemoved = 0
                  WHERE (T.CVStatus = @propertyId) AND(T.CVIsRemoved IS NULL OR T.CVIsRemoved = 0) AND {0}";

			/// <summary>
			/// The task template loads here and on the next two lines do not filter on CVisRemoved.
			/// </summary>
			public const string LoadAllTaskTemplate = "SELECT CVid, CVname FROM TaskTemplate";
			public const string LoadAllTaskTemplateId = "SELECT CVid FROM TaskTemplate";
			public const string LoadAllTaskTemplateByProjectTypeId = "SELECT CVid FROM TaskTemplate WHERE CVprojectTypeId = @ProjectTypeId";
			public const string LoadTaskReminderTemplateByParameters = "SELECT * FROM TaskReminderTemplate WHERE CVtaskTemplateId = @TaskTemplateId AND CVtype = @Type AND CVisRemoved=0";
			public const string LoadAllTaskAttachmentTemplate = "SELECT * FROM TaskAttachmentTemplate WHERE CVtaskTemplateId = @TaskTemplateId AND CVisRemoved=0";
			/// <summary>
			/// CVuserId comes first because the rows are read both as user ids (the first column) and
			/// as TaskAssignToTemplate rows.
			/// </summary>
			public const string LoadAllTaskAssignToTemplate = "SELECT CVuserId, * FROM TaskAssignToTemplate WHERE CVtaskTemplateId = @TaskTemplateId AND CVisRemoved=0";
			/// <summary>The linked entities as EntityBase rows: the entity's id as CVid, and its type.</summary>
			public const string LoadAllTaskLinkedToTemplate = "SELECT CVentityId AS CVid, CVentityType FROM TaskLinkedToTemplate WHERE CVtaskTemplateId = @TaskTemplateId AND CVisRemoved=0";
			/// <summary>
			/// Unlike LoadAllTaskLinkedToTemplate, this returns every column unaliased.
			/// </summary>
			public const string LoadAllTaskLinkedToTemplate2 = "SELECT * FROM TaskLinkedToTemplate WHERE CVtaskTemplateId = @TaskTemplateId AND CVisRemoved=0";
		}
	}

	/// <summary>contains methods to get and query task property data</summary>
	public class TaskPropertyOps : StandardOps<TaskProperty>
	{
        /// <summary>
        /// Returns true when at least one task row, removed or not, uses taskPropertyId as its
        /// status, priority or type.
        /// </summary>
        public static bool IsUsed(Access access, Guid taskPropertyId)
        {
            Parameters p = new Parameters();
            p.Add("@taskPropertyId", taskPropertyId);
            // The query returns a single COUNT value, which is read as an int.
            int count = EntityDao.Load<int>(access, Queries.Task.NumTasksUsingProperty, p, 30);

            return (count > 0);
        }
	}

	/// <summary>A task row; status, priority and type hold the Ids of TaskProperty rows.</summary>
	public class Task
	{
		public Guid Id { get; set; }
		public Guid Type { get; set; }
		public Guid Priority { get; set; }
		public Guid Status { get; set; }
		public Guid OwnerId { get; set; }
		public DateTime Timestamp { get; set; }
		public DateTime EndDate { get; set; }
		/// <summary>
		/// ReadAllFilteredTopNumberByDueDate treats a value below 100 as not yet complete.
		/// </summary>
		public int PercentComplete { get; set; }
		/// <summary>
		/// GetTaskStatusCount also counts a NULL CVIsRemoved as not removed.
		/// </summary>
		public bool IsRemoved { get; set; }
		/// <summary>Null until ReadyIndex or RemoveTask sets it.</summary>
		public DBIndexUpdateMethod? IndexUpdate { get; set; }
	}
}
