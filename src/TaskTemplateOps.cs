/*
 * Loads, creates and updates task templates together with their child records: popup and email
 * reminders, attachment templates, assigned users and linked entities. Load builds a
 * TaskTemplateLong from one read of the template row plus one query per kind of child, and
 * LoadAllByProjectTypeId repeats that for each id a query returns. Save inserts the template first
 * and stamps the returned id on each child before inserting it. Update writes the template row,
 * then reconciles each kind of child against what is stored: new rows are inserted and missing
 * ones are flagged with IsRemoved rather than deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Task
{
    public static class TaskTemplateOps
    {
        /// <summary>
        /// Makes six calls in all: one Read of the template and one query each for popup reminder,
        /// email reminder, attachments, assignees and links, all filtered by the same template id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskTemplateLong Load(Access access, Guid taskTemplateId)
        {
            TaskTemplateLong taskTemplateLong = new TaskTemplateLong();
            taskTemplateLong.TaskTemplate = EntityDao<TaskTemplate>.Read(access, taskTemplateId);
            taskTemplateLong.PopupReminder = GetTaskReminderTemplate(access, taskTemplateId, ReminderTemplateType.Popup);
            taskTemplateLong.EmailReminder = GetTaskReminderTemplate(access, taskTemplateId, ReminderTemplateType.Email);
            taskTemplateLong.Attachments = GetAttachmentTemplate(access, taskTemplateId);
            taskTemplateLong.AssignedTo = GetAssignToTemplate(access, taskTemplateId);
            taskTemplateLong.LinkedTo = GetLinkedTo(access, taskTemplateId);

            return taskTemplateLong;
        }

        /// <summary>
        /// Returns the linked entities themselves as EntityBase rows; SaveTaskLinkedToTemplates
        /// instead uses the "Task.LoadAllTaskLinkedToTemplate2" query to get the link rows it can
        /// flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IList<EntityBase> GetLinkedTo(Access access, Guid taskTemplateId)
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            return EntityDao.LoadAll<EntityBase>(access, "Task.LoadAllTaskLinkedToTemplate", p, 120);
        }

        /// <summary>
        /// Returns only user ids. SaveTaskAssignToTemplates runs the same named query but loads
        /// full TaskAssignToTemplate rows so it can set IsRemoved on them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IList<Guid> GetAssignToTemplate(Access access, Guid taskTemplateId)
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            return EntityDao.LoadAll<Guid>(access, "Task.LoadAllTaskAssignToTemplate", p, 120);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IList<TaskAttachmentTemplate> GetAttachmentTemplate(Access access, Guid taskTemplateId)
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            return EntityDao<TaskAttachmentTemplate>.LoadAll(access, "Task.LoadAllTaskAttachmentTemplate", p, 120);
        }

        /// <summary>
        /// The type is passed as its enum name, so popup and email reminders are told apart by this
        /// string. Load returns a single object, and callers treat null as no stored reminder of
        /// that type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TaskReminderTemplate GetTaskReminderTemplate(Access access, Guid taskTemplateId, ReminderTemplateType type)
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            p.Add("@Type", type.ToString());
            return EntityDao<TaskReminderTemplate>.Load(access, "Task.LoadTaskReminderTemplateByParameters", p);
        }


        /// <summary>
        /// An empty projectTypeId means no filter, so every template id is loaded. Each id then
        /// costs a full Load: 3 templates give 1 id query plus 3 × 6 = 19 calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IList<TaskTemplateLong> LoadAllByProjectTypeId(Access access, Guid projectTypeId)
        {
            IList<Guid> idList;
            if (projectTypeId == Guid.Empty) 
                idList = EntityDao.LoadAll<Guid>(access, "Task.LoadAllTaskTemplateId", null, 120);
            else
            {
                Parameters p = new Parameters();
                p.Add("@ProjectTypeId", projectTypeId);
                idList = EntityDao.LoadAll<Guid>(access, "Task.LoadAllTaskTemplateByProjectTypeId", p, 120);
            }

            // ToList runs all the Loads here, before returning, instead of leaving a lazy query
            // that would call the database when enumerated later.
            return idList.Select(id => Load(access, id)).ToList();
        }

        /// <summary>
        /// Attachments, AssignedTo and LinkedTo are enumerated without null checks, so they must be
        /// non-null, though they may be empty. The children of the passed object are changed in
        /// place to carry the new template id, and that same object is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskTemplateLong Save(Access access, TaskTemplateLong taskTemplateLong)
        {
            // The id returned by Insert, not TaskTemplate.Id, is what each child row gets.
            Guid taskTemplateId = EntityDao<TaskTemplate>.Insert(access, taskTemplateLong.TaskTemplate);

            if (taskTemplateLong.PopupReminder != null)
            {
                TaskReminderTemplate reminder = taskTemplateLong.PopupReminder;
                reminder.TaskTemplateId = taskTemplateId;
                EntityDao<TaskReminderTemplate>.Insert(access, reminder);
            }
            
            if (taskTemplateLong.EmailReminder != null)
            {
                TaskReminderTemplate reminder = taskTemplateLong.EmailReminder;
                reminder.TaskTemplateId = taskTemplateId;
                EntityDao<TaskReminderTemplate>.Insert(access, reminder);
            }

            foreach (TaskAttachmentTemplate attachmentTemplate in taskTemplateLong.Attachments)
            {
                attachmentTemplate.TaskTemplateId = taskTemplateId;
                EntityDao<TaskAttachmentTemplate>.Insert(access, attachmentTemplate);
            }

            // Assignees are held only as user ids, so each one is wrapped in a new
            // TaskAssignToTemplate row.
            foreach (Guid userId in taskTemplateLong.AssignedTo)
            {
                TaskAssignToTemplate taskAssignToTemplate = new TaskAssignToTemplate();
                taskAssignToTemplate.TaskTemplateId = taskTemplateId;
                taskAssignToTemplate.UserId = userId;
                EntityDao<TaskAssignToTemplate>.Insert(access, taskAssignToTemplate);
            }

            // Only the EntityType and Id of each linked entity are stored in the link row.
            foreach (EntityBase entity in taskTemplateLong.LinkedTo)
            {
                TaskLinkedToTemplate taskLinkedToTemplate = new TaskLinkedToTemplate();
                taskLinkedToTemplate.TaskTemplateId = taskTemplateId;
                taskLinkedToTemplate.EntityType = entity.EntityType;
                taskLinkedToTemplate.EntityId = entity.Id;
                EntityDao<TaskLinkedToTemplate>.Insert(access, taskLinkedToTemplate);
            }

            return taskTemplateLong;
        }

        /// <summary>
        /// TaskTemplate.Id must already be set, because every child reconciliation is keyed by it.
        /// The template row is written first, then reminders, attachments, assignees and links,
        /// each reconciled on its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskTemplateLong Update(Access access, TaskTemplateLong taskTemplateLong)
        {
            EntityDao<TaskTemplate>.Update(access, taskTemplateLong.TaskTemplate);

            Guid id = taskTemplateLong.TaskTemplate.Id;

            taskTemplateLong.PopupReminder = SaveReminderTemplate(access, id, taskTemplateLong.PopupReminder, ReminderTemplateType.Popup);
            taskTemplateLong.EmailReminder = SaveReminderTemplate(access, id, taskTemplateLong.EmailReminder, ReminderTemplateType.Email);
            
            SaveTaskAttachmentTemplates(access, id, taskTemplateLong);

            SaveTaskAssignToTemplates(access, id, taskTemplateLong);

            SaveTaskLinkedToTemplates(access, id, taskTemplateLong);

            return taskTemplateLong;
        }

        /// <summary>
        /// Four cases. Incoming and stored both present: only TimeBeforeStart is compared and
        /// copied onto the stored row, so stored 15 and incoming 30 gives one update to 30, while
        /// equal values give no write. Incoming present and nothing stored: it is inserted.
        /// Incoming null and a stored row exists: the stored row is flagged removed. Both null:
        /// nothing happens. The incoming reminder is returned, and it only gets TaskTemplateId set
        /// when it was inserted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TaskReminderTemplate SaveReminderTemplate(Access access, Guid taskTemplateId, TaskReminderTemplate reminder, ReminderTemplateType type)
        {
            if (reminder != null)
            {
                TaskReminderTemplate stored = GetTaskReminderTemplate(access, taskTemplateId, type);
                if (stored != null)
                {
                    if (stored.TimeBeforeStart != reminder.TimeBeforeStart)
                    {
                        stored.TimeBeforeStart = reminder.TimeBeforeStart;
                        EntityDao<TaskReminderTemplate>.Update(access, stored);
                    }
                }
                else
                {
                    reminder.TaskTemplateId = taskTemplateId;
                    EntityDao<TaskReminderTemplate>.Insert(access, reminder);
                }
            }
            else
            {
                TaskReminderTemplate stored = GetTaskReminderTemplate(access, taskTemplateId, type);
                if (stored != null)
                {
                    stored.IsRemoved = true;
                    EntityDao<TaskReminderTemplate>.Update(access, stored);
                }
            }
            return reminder;
        }


        /// <summary>
        /// Rows are matched by Id. With stored {A, B} and incoming {B, C}, C is inserted, B is
        /// written only if its Name differs from the stored one, and A is flagged IsRemoved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveTaskAttachmentTemplates(Access access, Guid taskTemplateId, TaskTemplateLong taskTemplateLong)
        {
            IList<TaskAttachmentTemplate> taskAttachmentTemplates = GetAttachmentTemplate(access, taskTemplateId);

            // These Where queries are lazy, but they read the list loaded above rather than the
            // database, so the inserts below do not change which rows count as stored.
            IEnumerable<TaskAttachmentTemplate> taskAttachmentTemplatesToBeRemoved = taskAttachmentTemplates
                .Where(stored => !taskTemplateLong.Attachments.Select(current => current.Id).Contains(stored.Id));

            IEnumerable<TaskAttachmentTemplate> taskAttachmentTemplatesForImport = taskTemplateLong.Attachments
                .Where(current => !taskAttachmentTemplates.Select(stored => stored.Id).Contains(current.Id));

            IEnumerable<TaskAttachmentTemplate> taskAttachmentTemplatesToBeUpdated = taskTemplateLong.Attachments
                .Where(current => taskAttachmentTemplates.Select(stored => stored.Id).Contains(current.Id));

            foreach (TaskAttachmentTemplate attachmentTemplate in taskAttachmentTemplatesForImport)
            {
                attachmentTemplate.TaskTemplateId = taskTemplateId;
                EntityDao<TaskAttachmentTemplate>.Insert(access, attachmentTemplate);
            }

            foreach (TaskAttachmentTemplate attachmentTemplate in taskAttachmentTemplatesToBeUpdated)
            {
                // Single requires exactly one stored row with this Id; two stored rows sharing an
                // Id would throw here.
                TaskAttachmentTemplate taskAttachmentTemplate =
                    taskAttachmentTemplates.Single(
                        stored => stored.Id == attachmentTemplate.Id);

                // Only a Name change triggers a write, and it is the incoming object that gets
                // written, not the stored one.
                if (attachmentTemplate.Name != taskAttachmentTemplate.Name)
                    EntityDao<TaskAttachmentTemplate>.Update(access, attachmentTemplate);
            }

            foreach (TaskAttachmentTemplate taskAttachmentTemplate in taskAttachmentTemplatesToBeRemoved) 
            {
                taskAttachmentTemplate.IsRemoved = true;
                EntityDao<TaskAttachmentTemplate>.Update(access, taskAttachmentTemplate);
            }
        }


        /// <summary>
        /// Assignees are matched by UserId only; rows that are already stored and still wanted are
        /// left untouched. With stored {u1, u2} and incoming {u2, u3}, a row for u3 is inserted and
        /// u1's row is flagged removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveTaskAssignToTemplates(Access access, Guid taskTemplateId, TaskTemplateLong taskTemplateLong)
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            IList<TaskAssignToTemplate> taskAssignToTemplates = EntityDao<TaskAssignToTemplate>.LoadAll(access, "Task.LoadAllTaskAssignToTemplate", p, 120);

            IEnumerable<TaskAssignToTemplate> taskAssignToTemplatesToBeRemoved = taskAssignToTemplates
                .Where(stored => !taskTemplateLong.AssignedTo.Contains(stored.UserId));

            // New ids are filtered only against stored rows, so a user id that is not stored but
            // appears twice in AssignedTo gets two rows.
            IEnumerable<Guid> templatesForImport = taskTemplateLong.AssignedTo
                .Where(userId => !taskAssignToTemplates.Select(stored => stored.UserId).Contains(userId));

            foreach (Guid assignTo in templatesForImport)
            {
                TaskAssignToTemplate taskAssignToTemplate = new TaskAssignToTemplate();
                taskAssignToTemplate.TaskTemplateId = taskTemplateId;
                taskAssignToTemplate.UserId = assignTo;
                EntityDao<TaskAssignToTemplate>.Insert(access, taskAssignToTemplate);
            }

            // The removal set is computed from the list loaded before the inserts, so rows
            // inserted just above are never flagged.
            foreach (TaskAssignToTemplate taskAssignToTemplate in taskAssignToTemplatesToBeRemoved)
            {
                taskAssignToTemplate.IsRemoved = true;
                EntityDao<TaskAssignToTemplate>.Update(access, taskAssignToTemplate);
            }
        }


        /// <summary>
        /// A link matches when both the entity type and the entity id are equal, so the same id
        /// under a different EntityType counts as a different link. New pairs are inserted and
        /// unmatched stored rows are flagged IsRemoved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveTaskLinkedToTemplates(Access access, Guid taskTemplateId, TaskTemplateLong taskTemplateLong) 
        {
            Parameters p = new Parameters();
            p.Add("@TaskTemplateId", taskTemplateId);
            IList<TaskLinkedToTemplate> taskLinkedToTemplates = EntityDao<TaskLinkedToTemplate>.LoadAll(access, "Task.LoadAllTaskLinkedToTemplate2", p, 120);

            IEnumerable<TaskLinkedToTemplate> taskLinkedToTemplatesToBeRemoved = taskLinkedToTemplates
                .Where(stored => !taskTemplateLong.LinkedTo.Any(entity => { return entity.EntityType == stored.EntityType && entity.Id == stored.EntityId; }));

            IEnumerable<EntityBase> templatesForImport = taskTemplateLong.LinkedTo
                .Where(entity => !taskLinkedToTemplates.Any(stored => { return stored.EntityType == entity.EntityType && stored.EntityId == entity.Id; }));

            foreach (EntityBase linkedTo in templatesForImport)
            {
                TaskLinkedToTemplate taskLinkedToTemplate = new TaskLinkedToTemplate();
                taskLinkedToTemplate.TaskTemplateId = taskTemplateId;
                taskLinkedToTemplate.EntityType = linkedTo.EntityType;
                taskLinkedToTemplate.EntityId = linkedTo.Id;
                EntityDao<TaskLinkedToTemplate>.Insert(access, taskLinkedToTemplate);
            }

            foreach (TaskLinkedToTemplate taskLinkedToTemplate in taskLinkedToTemplatesToBeRemoved)
            {
                taskLinkedToTemplate.IsRemoved = true;
                EntityDao<TaskLinkedToTemplate>.Update(access, taskLinkedToTemplate);
            }
        }


        /// <summary>
        /// Returns the short form of every template from a single query, with no reminders,
        /// attachments, assignees or links loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IList<TaskTemplateShort> LoadAll(Access access)
        {
            return EntityDao.LoadAll<TaskTemplateShort>(access, "Task.LoadAllTaskTemplate", null, 120);
        }
    }
}
