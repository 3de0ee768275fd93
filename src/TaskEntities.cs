/*
 * Entity classes that EntityDao maps by reflection. Each class name is a table and each read-write
 * property is the column CV plus its name, so renaming either changes the SQL that is built.
 * Classes with a Guid Id can go through EntityDao<T>.Insert, which fills an empty Id. Child rows
 * point at their task or template through TaskId or TaskTemplateId.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Task
{
    public class TaskAssignee
    {
        public Guid Id { get; set; }
        public Guid TaskId { get; set; }
        public Guid UserId { get; set; }
        public bool IsRemoved { get; set; }
    }

    public class TaskAttachment
    {
        public Guid Id { get; set; }
        public Guid TaskId { get; set; }
        public bool IsRemoved { get; set; }
    }

    public class TaskHistory
    {
        public Guid Id { get; set; }
        public Guid TaskId { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// Stored by member name, so renaming a member leaves stored rows that Enum.Parse can no longer
    /// read; the same holds for ReminderTemplateType.
    /// </summary>
    public enum TaskPropertyType
    {
        Status,
        Priority,
        Type
    }

    /// <summary>A status, priority or type value that tasks refer to by Id.</summary>
    public class TaskProperty
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public TaskPropertyType PropertyType { get; set; }
    }

    public class TaskTemplate
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid ProjectTypeId { get; set; }
    }

    /// <summary>
    /// The tests read only Name and Id from the rows TaskTemplateOps.LoadAll returns in this shape.
    /// </summary>
    public class TaskTemplateShort
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A template with its reminders and child lists; it has no table of its own.</summary>
    public class TaskTemplateLong
    {
        public TaskTemplate TaskTemplate { get; set; }
        /// <summary>
        /// The tests expect null when no reminder of that type is stored, and an Update with
        /// PopupReminder set to null removes the stored popup reminder.
        /// </summary>
        public TaskReminderTemplate PopupReminder { get; set; }
        public TaskReminderTemplate EmailReminder { get; set; }
        public IList<TaskAttachmentTemplate> Attachments { get; set; }
        /// <summary>
        /// The tests save one TaskAssignToTemplate row per user here and one TaskLinkedToTemplate
        /// row per LinkedTo entry.
        /// </summary>
        public IList<Guid> AssignedTo { get; set; }
        public IList<EntityBase> LinkedTo { get; set; }
    }

    public enum ReminderTemplateType
    {
        Popup,
        Email
    }

    public class TaskReminderTemplate
    {
        public Guid Id { get; set; }
        public Guid TaskTemplateId { get; set; }
        public ReminderTemplateType Type { get; set; }
        /// <summary>Minutes before the task starts.</summary>
        public int TimeBeforeStart { get; set; }
        /// <summary>
        /// EntityDao&lt;T&gt;.Delete sets this column to 1 instead of deleting the row.
        /// </summary>
        public bool IsRemoved { get; set; }
    }

    public class TaskAttachmentTemplate
    {
        public Guid Id { get; set; }
        public Guid TaskTemplateId { get; set; }
        public string Name { get; set; }
        public bool IsRemoved { get; set; }
    }

    public class TaskAssignToTemplate
    {
        public Guid Id { get; set; }
        public Guid TaskTemplateId { get; set; }
        public Guid UserId { get; set; }
        public bool IsRemoved { get; set; }
    }

    public class TaskLinkedToTemplate
    {
        public Guid Id { get; set; }
        public Guid TaskTemplateId { get; set; }
        public EntityType EntityType { get; set; }
        public Guid EntityId { get; set; }
        public bool IsRemoved { get; set; }
    }
}
