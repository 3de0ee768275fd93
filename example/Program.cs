/*
 * Builds a task database on an in-memory SQLite connection, then writes tasks and one template and
 * prints what the ops classes read back. Every call shares one Access, so the schema script runs
 * first. Later calls use the Ids that earlier inserts wrote back into their objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Task;
using Stubs;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Access access = new Access(new SqlServerStandIn());
            // Null parameters are allowed because CreateCommand then iterates an empty Parameters;
            // the inserts below need the tables this script creates.
            access.ExecuteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")), null);

            TaskProperty open = new TaskProperty { Name = "Open", PropertyType = TaskPropertyType.Status };
            TaskProperty done = new TaskProperty { Name = "Done", PropertyType = TaskPropertyType.Status };
            // Insert writes a new Guid into open.Id because it starts empty, which is why open.Id
            // and done.Id can serve as task statuses below.
            EntityDao<TaskProperty>.Insert(access, open);
            EntityDao<TaskProperty>.Insert(access, done);

            Guid owner = Guid.NewGuid();
            Guid user = Guid.NewGuid();
            DateTime today = new DateTime(2026, 12, 14);
            Guid first = EntityDao<Task>.Insert(access, new Task { Status = open.Id, OwnerId = owner, EndDate = today.AddDays(3), PercentComplete = 20 });
            EntityDao<Task>.Insert(access, new Task { Status = open.Id, OwnerId = owner, EndDate = today.AddDays(1) });
            EntityDao<Task>.Insert(access, new Task { Status = done.Id, OwnerId = owner, EndDate = today, PercentComplete = 100 });
            TaskOps.AssignTaskToUser(access, first, user);

            List<Guid> none = new List<Guid>();
            Console.WriteLine("Unfinished tasks, earliest due first:");
            // The empty lists leave type, priority, status and user unfiltered. By what the tests
            // check, the finished task is dropped and the rest come earliest due first: the task
            // due in one day prints before the one due in three.
            foreach (Task task in TaskOps.ReadAllFiltered(access, none, none, none, none, 10))
                Console.WriteLine("  due {0:yyyy-MM-dd}, {1} % complete, assigned to {2}", task.EndDate, task.PercentComplete,
                    string.Join(", ", TaskOps.GetTaskAssignees(access, task.Id)));
            Console.WriteLine("Tasks per status:");
            // An empty user array counts every task, giving Open 2 and Done 1 here.
            foreach (KeyValuePair<string, double> status in TaskOps.GetTaskStatusSummary(access, new Guid[0]))
                Console.WriteLine("  {0}: {1}", status.Key, status.Value);

            TaskTemplateLong saved = TaskTemplateOps.Save(access, new TaskTemplateLong
            {
                TaskTemplate = new TaskTemplate { Name = "Follow-up call" },
                PopupReminder = new TaskReminderTemplate { Type = ReminderTemplateType.Popup, TimeBeforeStart = 15 },
                Attachments = new List<TaskAttachmentTemplate> { new TaskAttachmentTemplate { Name = "agenda.pdf" } },
                AssignedTo = new List<Guid> { user },
                LinkedTo = new List<EntityBase> { new EntityBase { Id = Guid.NewGuid(), EntityType = EntityType.Contact } }
            });
            // No e-mail reminder was saved, so EmailReminder comes back null, which the line below
            // checks for.
            TaskTemplateLong template = TaskTemplateOps.Load(access, saved.TaskTemplate.Id);
            Console.WriteLine("Template \"{0}\": popup {1} min before, e-mail reminder {2}, attachments {3}, assigned to {4}, linked to {5}",
                template.TaskTemplate.Name, template.PopupReminder.TimeBeforeStart, template.EmailReminder == null ? "none" : "set",
                string.Join(", ", template.Attachments.Select(a => a.Name)), string.Join(", ", template.AssignedTo),
                string.Join(", ", template.LinkedTo.Select(e => e.EntityType + " " + e.Id)));
        }
    }
}
