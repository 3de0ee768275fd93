/*
 * xUnit facts for TaskTemplateOps, each with its own database, one user and one contact used by
 * every template it saves. The Save helper stores a template with a popup reminder, one
 * attachment, one assignee and one link. The facts check that these children land in their own
 * tables under the template's key, load back with it, and are matched up on Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Task;
using Xunit;

namespace Security.Tests
{
    public class TaskTemplateOpsTests
    {
        private readonly Access access = TestDatabase.Create();
        private readonly Guid user = Guid.NewGuid();
        /// <summary>
        /// Shared by every saved template, so all links in a test point at the same contact Id.
        /// </summary>
        private readonly EntityBase contact = new EntityBase { Id = Guid.NewGuid(), EntityType = EntityType.Contact };

        private TaskTemplateLong Save(string name, Guid projectTypeId = default(Guid))
        {
            return TaskTemplateOps.Save(access, new TaskTemplateLong
            {
                TaskTemplate = new TaskTemplate { Name = name, ProjectTypeId = projectTypeId },
                PopupReminder = new TaskReminderTemplate { Type = ReminderTemplateType.Popup, TimeBeforeStart = 15 },
                Attachments = new List<TaskAttachmentTemplate> { new TaskAttachmentTemplate { Name = "agenda" } },
                AssignedTo = new List<Guid> { user },
                LinkedTo = new List<EntityBase> { contact }
            });
        }

        /// <summary>
        /// Sorted "Type Id" strings, so link comparisons ignore load order and include the type.
        /// </summary>
        private static string[] Links(TaskTemplateLong template)
        {
            return template.LinkedTo.Select(e => e.EntityType + " " + e.Id).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void SaveStoresTheChildrenUnderTheNewKey()
        {
            Guid id = Save("Call").TaskTemplate.Id;

            Assert.Equal("Call", EntityDao<TaskTemplate>.Read(access, id).Name);
            // Each child table is expected to hold exactly one row, keyed by the Id that Save gave
            // the template.
            Assert.Equal(id, Assert.Single(StandardOps<TaskReminderTemplate>.ReadAll(access)).TaskTemplateId);
            Assert.Equal(id, Assert.Single(StandardOps<TaskAttachmentTemplate>.ReadAll(access)).TaskTemplateId);
            Assert.Equal(id, Assert.Single(StandardOps<TaskAssignToTemplate>.ReadAll(access)).TaskTemplateId);
            Assert.Equal(id, Assert.Single(StandardOps<TaskLinkedToTemplate>.ReadAll(access)).TaskTemplateId);
        }

        [Fact]
        public void LoadGivesTheTemplateWithItsChildren()
        {
            // A second template, so Load must select by Id and not return the first row.
            Save("Other");
            TaskTemplateLong loaded = TaskTemplateOps.Load(access, Save("Call").TaskTemplate.Id);

            Assert.Equal("Call", loaded.TaskTemplate.Name);
            Assert.Equal(15, loaded.PopupReminder.TimeBeforeStart);
            Assert.Null(loaded.EmailReminder);
            Assert.Equal("agenda", Assert.Single(loaded.Attachments).Name);
            Assert.Equal(new[] { user }, loaded.AssignedTo);
            Assert.Equal(new[] { "Contact " + contact.Id }, Links(loaded));
        }

        [Fact]
        public void LoadAllByProjectTypeIdGivesOneTypesTemplatesOrAll()
        {
            Guid projectType = Guid.NewGuid();
            Save("Call", projectType);
            Save("Visit", projectType);
            Save("Mail", Guid.NewGuid());

            IList<TaskTemplateLong> ofType = TaskTemplateOps.LoadAllByProjectTypeId(access, projectType);
            Assert.Equal(new[] { "Call", "Visit" }, ofType.Select(t => t.TaskTemplate.Name).OrderBy(n => n).ToArray());
            Assert.All(ofType, t => Assert.Equal("agenda", Assert.Single(t.Attachments).Name));
            // Guid.Empty as project type is expected to return every template, here all three.
            Assert.Equal(3, TaskTemplateOps.LoadAllByProjectTypeId(access, Guid.Empty).Count);
        }

        [Fact]
        public void UpdateReconcilesTheChildren()
        {
            Guid id = Save("Call").TaskTemplate.Id;
            TaskTemplateLong template = TaskTemplateOps.Load(access, id);
            Guid newUser = Guid.NewGuid();
            EntityBase project = new EntityBase { Id = Guid.NewGuid(), EntityType = EntityType.Project };
            template.TaskTemplate.Name = "Call back";
            // Changes an existing attachment and adds a new one, so Update must both update and
            // insert.
            template.Attachments.Single().Name = "agenda v2";
            template.Attachments.Add(new TaskAttachmentTemplate { Name = "minutes" });
            template.PopupReminder.TimeBeforeStart = 30;
            template.EmailReminder = new TaskReminderTemplate { Type = ReminderTemplateType.Email, TimeBeforeStart = 60 };
            // A replaced list, so the old user's assignment must go.
            template.AssignedTo = new List<Guid> { newUser };
            template.LinkedTo.Add(project);
            TaskTemplateOps.Update(access, template);

            TaskTemplateLong updated = TaskTemplateOps.Load(access, id);
            Assert.Equal("Call back", updated.TaskTemplate.Name);
            Assert.Equal(30, updated.PopupReminder.TimeBeforeStart);
            Assert.Equal(60, updated.EmailReminder.TimeBeforeStart);
            Assert.Equal(new[] { "agenda v2", "minutes" }, updated.Attachments.Select(a => a.Name).OrderBy(n => n).ToArray());
            Assert.Equal(new[] { newUser }, updated.AssignedTo);
            Assert.Equal(new[] { "Contact " + contact.Id, "Project " + project.Id }, Links(updated));

            // A null reminder, a shorter attachment list and a list without the contact must each
            // remove the missing rows.
            updated.PopupReminder = null;
            updated.Attachments = updated.Attachments.Where(a => a.Name == "minutes").ToList();
            updated.LinkedTo = new List<EntityBase> { project };
            TaskTemplateOps.Update(access, updated);
            TaskTemplateLong last = TaskTemplateOps.Load(access, id);
            Assert.Null(last.PopupReminder);
            Assert.Equal("minutes", Assert.Single(last.Attachments).Name);
            Assert.Equal(new[] { "Project " + project.Id }, Links(last));
        }

        [Fact]
        public void UpdateReplacesARetypedLinkAndEmptyListsRemoveEveryChild()
        {
            Guid retyped = Save("Call").TaskTemplate.Id;
            TaskTemplateLong template = TaskTemplateOps.Load(access, retyped);
            // Same Id under another type; the stored Contact link is expected to be replaced, not
            // kept beside it.
            template.LinkedTo = new List<EntityBase> { new EntityBase { Id = contact.Id, EntityType = EntityType.Company } };
            TaskTemplateOps.Update(access, template);
            Assert.Equal(new[] { "Company " + contact.Id }, Links(TaskTemplateOps.Load(access, retyped)));

            Guid emptied = Save("Visit").TaskTemplate.Id;
            // No reminders given and every list empty, so each stored child should be removed.
            // Load is expected to return empty lists, not null.
            TaskTemplateOps.Update(access, new TaskTemplateLong
            {
                TaskTemplate = new TaskTemplate { Id = emptied, Name = "Visit" },
                Attachments = new List<TaskAttachmentTemplate>(),
                AssignedTo = new List<Guid>(),
                LinkedTo = new List<EntityBase>()
            });
            TaskTemplateLong loaded = TaskTemplateOps.Load(access, emptied);
            Assert.Empty(loaded.Attachments);
            Assert.Empty(loaded.AssignedTo);
            Assert.Empty(loaded.LinkedTo);
        }

        [Fact]
        public void LoadAllGivesTheShortRows()
        {
            Guid call = Save("Call").TaskTemplate.Id;
            Guid visit = Save("Visit").TaskTemplate.Id;

            // The Name and Id of each short row are paired so both must match the saved template.
            Assert.Equal(new[] { "Call " + call, "Visit " + visit },
                TaskTemplateOps.LoadAll(access).Select(t => t.Name + " " + t.Id).OrderBy(x => x).ToArray());
        }
    }
}
