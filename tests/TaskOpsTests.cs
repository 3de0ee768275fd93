/*
 * xUnit facts for TaskOps and TaskPropertyOps, each run on its own database from
 * TestDatabase.Create. The Add helper sets both creation time and due date from one hours value,
 * so that number orders tasks both ways. Relate links tasks to contacts, companies and projects,
 * and Share gives a user an entity. Most facts sort Ids before comparing, so they check which
 * tasks come back; raw order is asserted only where it matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Task;
using Xunit;
using static Security.Tests.TestDatabase;

namespace Security.Tests
{
    public class TaskOpsTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 1, 1, 9, 0, 0);
        /// <summary>
        /// xUnit makes a new instance for every fact, so each test gets a fresh Access and sees
        /// only its own rows.
        /// </summary>
        private readonly Access access = Create();
        private readonly Guid me = Guid.NewGuid();
        private readonly Guid other = Guid.NewGuid();

        /// <summary>
        /// hours sets Timestamp to T0 plus that many hours and EndDate to T0 plus that many days.
        /// For example, hours 3 gives T0+3h and T0+3 days, so later creation also means later due
        /// date.
        /// </summary>
        private Guid Add(Guid owner, int hours = 1, Guid status = default(Guid), int percent = 0)
        {
            return EntityDao<Task>.Insert(access, new Task { OwnerId = owner, Timestamp = T0.AddHours(hours), EndDate = T0.AddDays(hours), Status = status, PercentComplete = percent });
        }

        private Guid AddProperty(string name, TaskPropertyType type)
        {
            return EntityDao<TaskProperty>.Insert(access, new TaskProperty { Name = name, PropertyType = type });
        }

        /// <summary>
        /// Sorting by Id lets a result be compared with Sorted no matter what order the query
        /// returned.
        /// </summary>
        private static Guid[] Ids(IEnumerable<Task> tasks)
        {
            return tasks.Select(t => t.Id).OrderBy(id => id).ToArray();
        }

        private static Guid[] Sorted(params Guid[] ids)
        {
            return ids.OrderBy(id => id).ToArray();
        }

        [Fact]
        public void AssigneesAreListedUntilCleared()
        {
            Guid task = Add(other);
            TaskOps.AssignTaskToUser(access, task, me);
            TaskOps.AssignTaskToUser(access, task, other);
            // The same user on another task must not appear in this task's assignees.
            TaskOps.AssignTaskToUser(access, Add(other), me);

            Assert.Equal(Sorted(me, other), TaskOps.GetTaskAssignees(access, task).OrderBy(id => id).ToArray());
            TaskOps.ClearTaskAssignees(access, task);
            Assert.Empty(TaskOps.GetTaskAssignees(access, task));
        }

        [Fact]
        public void DeletedAttachmentIsNoLongerListed()
        {
            Guid task = Add(me);
            // kept.Id is only read after InsertAttachment, which the test expects to have set it.
            TaskAttachment kept = new TaskAttachment { TaskId = task };
            TaskAttachment deleted = new TaskAttachment { TaskId = task };
            TaskOps.InsertAttachment(access, kept);
            TaskOps.InsertAttachment(access, deleted);
            Assert.Equal(2, TaskOps.GetTaskAttachments(access, task).Count);

            TaskOps.DeleteAttachment(access, deleted);
            Assert.Equal(kept.Id, Assert.Single(TaskOps.GetTaskAttachments(access, task)).Id);
        }

        [Fact]
        public void HistoryIsTheTasksRowsOldestFirst()
        {
            Guid task = Add(me);
            // Written out of date order, so the oldest-first result cannot come from insertion
            // order.
            foreach (int day in new[] { 3, 1, 2 })
                EntityDao<TaskHistory>.Insert(access, new TaskHistory { TaskId = task, ModifiedOn = T0.AddDays(day) });
            // A history row of another task, which must not be returned.
            EntityDao<TaskHistory>.Insert(access, new TaskHistory { TaskId = Add(me), ModifiedOn = T0 });

            Assert.Equal(new[] { T0.AddDays(1), T0.AddDays(2), T0.AddDays(3) },
                TaskOps.GetTaskHistory(access, task).Select(h => h.ModifiedOn).ToArray());
        }

        [Fact]
        public void TopNumberGivesTheEarliestDueUnfinishedTasks()
        {
            // Due T0+1, +3, +2 and +4 days. The first is 100 % complete and excluded, while 99 %
            // still counts as unfinished. So top 2 gives the +2 day task, then the +3 day task,
            // and the +4 day task is cut off.
            Add(me, 1, percent: 100);
            Guid second = Add(me, 3, percent: 99);
            Guid first = Add(me, 2);
            Add(me, 4);

            Assert.Equal(new[] { first, second }, TaskOps.ReadAllFiltered(access, None, None, None, None, 2).Select(t => t.Id).ToArray());
        }

        [Fact]
        public void FromTimestampGivesLaterTasks()
        {
            Add(me, 1);
            Guid later = Add(me, 3);

            // Created at T0+1h and T0+3h; from T0+2h keeps only the later one.
            Assert.Equal(new[] { later }, Ids(TaskOps.ReadAllFiltered(access, None, None, None, None, T0.AddHours(2))));
        }

        [Fact]
        public void AssignedCreatedAndSharedToMeAreSeparate()
        {
            Guid contact = Guid.NewGuid();
            Guid project = Guid.NewGuid();
            Share(access, me, EntityType.Contact, contact);
            Share(access, me, EntityType.Project, project);
            Share(access, other, EntityType.Company, Guid.NewGuid());
            Guid owned = Add(me);
            Guid assigned = Add(other);
            Guid sharedByContact = Add(other);
            Guid sharedByProject = Add(other);
            Guid notShared = Add(other);
            Guid unassigned = Add(other);
            TaskOps.AssignTaskToUser(access, assigned, me);
            TaskOps.AssignTaskToUser(access, unassigned, me);
            TaskOps.ClearTaskAssignees(access, unassigned);
            Relate(access, EntityType.Contact, contact, owned);
            Relate(access, EntityType.Contact, contact, assigned);
            Relate(access, EntityType.Contact, contact, sharedByContact);
            Relate(access, EntityType.Project, project, sharedByProject);
            Relate(access, EntityType.Project, project, unassigned);
            Relate(access, EntityType.Company, Guid.NewGuid(), notShared);

            // Tasks related to a shared contact or project appear only under SharedToMe. The task
            // owned by me and the one assigned to me show in their own lists. A task whose
            // assignment was cleared counts as shared again, and a company shared with the other
            // user adds nothing.
            Assert.Equal(Sorted(assigned), Ids(TaskOps.ReadAllFilteredAssignedToMe(access, None, None, None, me, T0)));
            Assert.Equal(Sorted(owned), Ids(TaskOps.ReadAllFilteredCreatedByMe(access, None, None, None, me, T0)));
            // The temp table of the first run must not stop a second run on the same connection.
            for (int run = 0; run < 2; run++)
                Assert.Equal(Sorted(sharedByContact, sharedByProject, unassigned), Ids(TaskOps.ReadAllFilteredSharedToMe(access, None, None, None, me, T0)));
        }

        [Fact]
        public void QueryGivesTasksRelatedToTheEntityAndParent()
        {
            EntityBase contact = new EntityBase { Id = Guid.NewGuid(), EntityType = EntityType.Contact };
            EntityBase project = new EntityBase { Id = Guid.NewGuid(), EntityType = EntityType.Project };
            Guid both = Add(me, 1);
            Guid contactOnly = Add(me, 3);
            Guid newest = Add(me, 5);
            Guid projectOnly = Add(me, 7);
            Relate(access, EntityType.Contact, contact.Id, both);
            Relate(access, EntityType.Project, project.Id, both);
            Relate(access, EntityType.Contact, contact.Id, contactOnly);
            Relate(access, EntityType.Contact, contact.Id, newest);
            Relate(access, EntityType.Project, project.Id, projectOnly);
            TaskOps.AssignTaskToUser(access, contactOnly, other);
            TaskOps.ClearTaskAssignees(access, contactOnly);

            // With only an entity, every task related to the contact comes back. With a parent
            // too, only the task related to both remains.
            Assert.Equal(Sorted(both, contactOnly, newest), Ids(TaskOps.ReadAllFilteredQuery(access, None, None, None, None, contact, null)));
            Assert.Equal(new[] { both }, Ids(TaskOps.ReadAllFilteredQuery(access, None, None, None, None, contact, project)));
            // The other user's assignment to contactOnly was cleared, so filtering by that user
            // finds nothing.
            Assert.Empty(TaskOps.ReadAllFilteredQuery(access, None, None, None, new[] { other }, contact, null));
            // With top 2 the result is latest first: newest (T0+5h), then contactOnly (T0+3h), and
            // both (T0+1h) is dropped.
            Assert.Equal(new[] { newest, contactOnly }, TaskOps.ReadAllFilteredQuery(access, None, None, None, None, contact, null, 2).Select(t => t.Id).ToArray());
        }

        [Fact]
        public void IndexStateFollowsReadyAndRemove()
        {
            Guid requested = Add(me);
            // Inserted directly as Updated. Add leaves IndexUpdate at its default, the first
            // member, Requested.
            Guid updated = EntityDao<Task>.Insert(access, new Task { IndexUpdate = DBIndexUpdateMethod.Updated, Timestamp = T0 });
            Guid unrelated = Add(me);
            Guid deadRelation = Add(me);
            TaskOps.ReadyIndex(access, requested);
            TaskOps.ReadyIndex(access, unrelated);
            TaskOps.ReadyIndex(access, deadRelation);
            Relate(access, EntityType.Contact, Guid.NewGuid(), requested);
            Relate(access, EntityType.Contact, Guid.NewGuid(), updated);
            Relate(access, EntityType.Contact, Guid.NewGuid(), deadRelation, isRemoved: true);

            // Updated stays out of the Requested list whatever its relations.
            Assert.Equal(Sorted(requested, unrelated, deadRelation), Ids(TaskOps.ReadAllByIndex(access, DBIndexUpdateMethod.Requested)));
            // Only tasks with a relation that is not removed are expected here: unrelated has none
            // and deadRelation's is removed.
            Assert.Equal(Sorted(requested, updated), TaskOps.GetAllRequireIndexTaskIds(access).OrderBy(id => id).ToArray());

            TaskOps.RemoveTask(access, requested);
            Task removed = EntityDao<Task>.Read(access, requested);
            Assert.True(removed.IsRemoved);
            Assert.Equal(DBIndexUpdateMethod.Deleted, removed.IndexUpdate);
            // A removed task is left out even with the earliest possible from time.
            Assert.DoesNotContain(requested, Ids(TaskOps.ReadAllFiltered(access, None, None, None, None, DateTime.MinValue)));
        }

        [Fact]
        public void StatusSummaryCountsTasksPerStatusName()
        {
            Guid open = AddProperty("Open", TaskPropertyType.Status);
            // A second property with the same name, so counts are expected to merge by name, not
            // by Id.
            Guid reopened = AddProperty("Open", TaskPropertyType.Status);
            Guid done = AddProperty("Done", TaskPropertyType.Status);
            AddProperty("High", TaskPropertyType.Priority);
            Add(me, status: open);
            Add(other, status: reopened);
            Add(other, status: done);
            Guid twoAssignees = Add(other, status: done);
            TaskOps.AssignTaskToUser(access, twoAssignees, me);
            TaskOps.AssignTaskToUser(access, twoAssignees, other);
            Guid unassigned = Add(other, status: open);
            TaskOps.AssignTaskToUser(access, unassigned, me);
            TaskOps.ClearTaskAssignees(access, unassigned);

            IDictionary<string, double> everyone = TaskOps.GetTaskStatusSummary(access, new Guid[0]);
            // Open counts the tasks with open, reopened and the cleared one: 3. Done counts done
            // and twoAssignees once each: 2. The priority property gives no entry.
            Assert.Equal(new Dictionary<string, double> { { "Open", 3 }, { "Done", 2 } }, everyone);
            IDictionary<string, double> mine = TaskOps.GetTaskStatusSummary(access, new[] { me });
            Assert.Equal(new Dictionary<string, double> { { "Open", 1 }, { "Done", 1 } }, mine);
        }

        [Fact]
        public void PropertyIsUsedByAnyTaskRemovedOrNot()
        {
            Guid status = AddProperty("Open", TaskPropertyType.Status);
            Guid priority = AddProperty("High", TaskPropertyType.Priority);
            Guid type = AddProperty("Call", TaskPropertyType.Type);
            Guid unused = AddProperty("Low", TaskPropertyType.Priority);
            EntityDao<Task>.Insert(access, new Task { Status = status, Priority = priority });
            Guid removed = EntityDao<Task>.Insert(access, new Task { Type = type });
            // The task using type is removed, yet the property is still expected to count as used.
            TaskOps.RemoveTask(access, removed);

            Assert.True(TaskPropertyOps.IsUsed(access, status));
            Assert.True(TaskPropertyOps.IsUsed(access, priority));
            Assert.True(TaskPropertyOps.IsUsed(access, type));
            Assert.False(TaskPropertyOps.IsUsed(access, unused));
        }

        [Fact]
        public void FilterListsRestrictOnlyWhenGiven()
        {
            Guid call = Guid.NewGuid();
            Guid high = Guid.NewGuid();
            Guid open = Guid.NewGuid();
            Guid typed = EntityDao<Task>.Insert(access, new Task { Type = call, OwnerId = other, Timestamp = T0 });
            Guid prioritised = EntityDao<Task>.Insert(access, new Task { Priority = high, OwnerId = other, Timestamp = T0 });
            Guid opened = EntityDao<Task>.Insert(access, new Task { Status = open, OwnerId = other, Timestamp = T0 });
            Guid owned = Add(me);
            TaskOps.AssignTaskToUser(access, typed, me);
            TaskOps.AssignTaskToUser(access, prioritised, me);
            TaskOps.ClearTaskAssignees(access, prioritised);
            // One hour before T0, so the tasks created at T0 are included.
            DateTime from = T0.AddHours(-1);

            Assert.Equal(Sorted(typed, prioritised, opened, owned), Ids(TaskOps.ReadAllFiltered(access, None, None, None, None, from)));
            Assert.Equal(Sorted(typed), Ids(TaskOps.ReadAllFiltered(access, new[] { call }, None, None, None, from)));
            Assert.Equal(Sorted(prioritised), Ids(TaskOps.ReadAllFiltered(access, None, new[] { high }, None, None, from)));
            Assert.Equal(Sorted(opened), Ids(TaskOps.ReadAllFiltered(access, None, None, new[] { open }, None, from)));
            // The user list matches the owner (owned) or a live assignee (typed); prioritised lost
            // its assignment and is not returned.
            Assert.Equal(Sorted(typed, owned), Ids(TaskOps.ReadAllFiltered(access, None, None, None, new[] { me }, from)));
        }
    }
}
