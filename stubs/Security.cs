// Stand-in for SharePoint: users, groups, permissions, role definitions and role assignments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Imitates SharePoint security in memory: users and groups take ids from the farm's counter
    /// and sit in their site collection's lists, role definitions belong to a web, and role
    /// assignments belong to a web, list or item. While an object inherits, it reads its parent's
    /// assignment collection. Removing a user, group or role definition walks every securable
    /// object in the site collection to drop the matching assignments or bindings. A permission
    /// check combines, with bitwise OR, the masks of the definitions bound to the user directly or
    /// to groups that contain the user.
    /// </summary>
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        CancelCheckout = 0x100,
        ManagePersonalViews = 0x200,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        AnonymousSearchAccessList = 0x2000,
        Open = 0x10000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000,
        ViewUsageData = 0x200000,
        CreateSSCSite = 0x400000,
        ManageSubwebs = 0x800000,
        CreateGroups = 0x1000000,
        ManagePermissions = 0x2000000,
        BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000,
        UpdatePersonalWebParts = 0x20000000,
        ManageWeb = 0x40000000,
        AnonymousSearchAccessWebLists = 0x80000000,
        UseClientIntegration = 0x1000000000,
        UseRemoteAPIs = 0x2000000000,
        ManageAlerts = 0x4000000000,
        CreateAlerts = 0x8000000000,
        EditMyUserInfo = 0x10000000000,
        EnumeratePermissions = 0x4000000000000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    /// <summary>A user or a group, as SPGroupCollection.Add takes its owner.</summary>
    public abstract class SPMember { }

    public abstract class SPPrincipal : SPMember
    {
        public int ID { get; private set; }
        public string Name { get; set; }

        protected SPPrincipal(string name)
        {
            ID = Administration.SPFarm.Local.NextId();
            Name = name;
        }
    }

    public class SPUser : SPPrincipal
    {
        public string LoginName { get; private set; }
        public string Email { get; set; }
        public string Notes { get; set; }

        internal SPUser(string loginName) : base(loginName.Substring(loginName.LastIndexOf('\\') + 1))
        {
            LoginName = loginName;
        }

        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Update writes the user's changed
        /// properties to the content database; here every change to the object takes effect at
        /// once.
        /// </summary>
        public void Update() { }
    }

    public class SPGroup : SPPrincipal
    {
        public string Description { get; set; }
        public SPPrincipal Owner { get; set; }
        public SPUserCollection Users { get; private set; }
        public bool AllowMembersEditMembership { get; set; }
        public bool AllowRequestToJoinLeave { get; set; }
        public bool AutoAcceptRequestToJoinLeave { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; }
        public string RequestToJoinLeaveEmailSetting { get; set; }

        internal SPGroup(SPSite site, string name) : base(name)
        {
            Users = new SPUserCollection(site);
        }

        public void AddUser(SPUser user)
        {
            if (!Users.Items.Contains(user)) Users.Items.Add(user);
        }

        public void RemoveUser(SPUser user)
        {
            Users.Items.Remove(user);
        }

        /// <summary>
        /// Empty here, unlike SharePoint, which commits the group's changed properties only when
        /// Update is called; in this stub the changes are already live.
        /// </summary>
        public void Update() { }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly SPSite site;
        internal readonly List<SPUser> Items = new List<SPUser>();

        internal SPUserCollection(SPSite site) { this.site = site; }

        /// <summary>Throws where no user has that login.</summary>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = Find(loginName);
                if (user == null) throw new SPException("User cannot be found.");
                return user;
            }
        }

        /// <summary>The user with that login, or null.</summary>
        internal SPUser Find(string loginName)
        {
            return Items.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Removes the user from the site collection, its groups and its role assignments.</summary>
        public void Remove(string loginName)
        {
            SPUser user = this[loginName];
            site.Users.Items.Remove(user);
            foreach (SPGroup group in site.Groups.Items) group.RemoveUser(user);
            foreach (SPSecurableObject securable in site.Securables())
                securable.RoleAssignments.Remove(user);
        }

        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly SPSite site;
        internal readonly List<SPGroup> Items;

        internal SPGroupCollection(SPSite site, List<SPGroup> items)
        {
            this.site = site;
            Items = items ?? new List<SPGroup>();
        }

        /// <summary>Throws where no group has that name.</summary>
        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = Find(name);
                if (group == null) throw new SPException("Group cannot be found.");
                return group;
            }
        }

        /// <summary>The group with that name, or null.</summary>
        private SPGroup Find(string name)
        {
            return Items.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            if (Find(name) != null)
                throw new SPException("The specified name is already in use.");
            SPGroup group = new SPGroup(site, name) { Owner = (SPPrincipal)owner, Description = description };
            if (defaultUser != null) group.AddUser(defaultUser);
            Items.Add(group);
        }

        /// <summary>Removes the group, its associations and its role assignments.</summary>
        public void Remove(string name)
        {
            SPGroup group = this[name];
            Items.Remove(group);
            foreach (SPWeb web in site.AllWebs)
            {
                web.AssociatedGroups.Remove(group);
                if (web.AssociatedOwnerGroup == group) web.AssociatedOwnerGroup = null;
                if (web.AssociatedMemberGroup == group) web.AssociatedMemberGroup = null;
                if (web.AssociatedVisitorGroup == group) web.AssociatedVisitorGroup = null;
            }
            foreach (SPSecurableObject securable in site.Securables())
                securable.RoleAssignments.Remove(group);
        }

        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }


    public class SPRoleDefinition
    {
        public int Id { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public SPBasePermissions BasePermissions { get; set; }

        internal SPRoleDefinition CopyTo(int id)
        {
            return new SPRoleDefinition { Id = id, Name = Name, Description = Description, Order = Order, BasePermissions = BasePermissions };
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, where changes to a role definition's properties
        /// are saved only by Update.
        /// </summary>
        public void Update() { }
    }

    public class SPRoleDefinitionCollection : IEnumerable
    {
        private readonly SPWeb web;
        internal readonly List<SPRoleDefinition> Items;

        /// <summary>The web's definitions; an inheriting web's collection holds its parent's.</summary>
        internal SPRoleDefinitionCollection(SPWeb web, List<SPRoleDefinition> items)
        {
            this.web = web;
            Items = items;
        }

        private const SPBasePermissions Read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems
            | SPBasePermissions.ViewVersions | SPBasePermissions.ViewFormPages | SPBasePermissions.Open
            | SPBasePermissions.ViewPages | SPBasePermissions.CreateSSCSite | SPBasePermissions.BrowseUserInfo
            | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs | SPBasePermissions.CreateAlerts;
        private const SPBasePermissions Contribute = Read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems
            | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions | SPBasePermissions.ManagePersonalViews
            | SPBasePermissions.BrowseDirectories | SPBasePermissions.AddDelPrivateWebParts
            | SPBasePermissions.UpdatePersonalWebParts | SPBasePermissions.EditMyUserInfo;
        private const SPBasePermissions Approve = Contribute | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout;
        private const SPBasePermissions Design = Approve | SPBasePermissions.ManageLists | SPBasePermissions.AddAndCustomizePages
            | SPBasePermissions.ApplyThemeAndBorder | SPBasePermissions.ApplyStyleSheets;

        /// <summary>A new site's role definitions, with SharePoint's built-in ids.</summary>
        internal static SPRoleDefinitionCollection BuiltIn(SPWeb web)
        {
            SPRoleDefinitionCollection definitions = new SPRoleDefinitionCollection(web, new List<SPRoleDefinition>());
            Action<int, string, SPBasePermissions, int> add = (id, name, permissions, order) =>
                definitions.Items.Add(new SPRoleDefinition { Id = id, Name = name, Description = name, BasePermissions = permissions, Order = order });
            add(1073741829, "Full Control", SPBasePermissions.FullMask, 1);
            add(1073741828, "Design", Design, 32);
            add(1073741925, "Manage Hierarchy", Design | SPBasePermissions.ManageSubwebs | SPBasePermissions.ManagePermissions
                | SPBasePermissions.ViewUsageData | SPBasePermissions.ManageWeb | SPBasePermissions.EnumeratePermissions, 16);
            add(1073741924, "Approve", Approve, 48);
            add(1073741827, "Contribute", Contribute, 64);
            add(1073741826, "Read", Read, 128);
            add(1073741926, "Restricted Read", SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems
                | SPBasePermissions.Open | SPBasePermissions.ViewPages, 160);
            add(1073741927, "View Only", Read & ~SPBasePermissions.OpenItems, 192);
            add(1073741825, "Limited Access", SPBasePermissions.ViewFormPages | SPBasePermissions.Open
                | SPBasePermissions.BrowseUserInfo | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs, 160);
            return definitions;
        }

        /// <summary>Throws where no definition has that name.</summary>
        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition definition = Find(name);
                if (definition == null) throw new SPException("Cannot find the role definition " + name + ".");
                return definition;
            }
        }

        /// <summary>The definition with that name, or null.</summary>
        private SPRoleDefinition Find(string name)
        {
            return Items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SPRoleDefinition GetById(int id)
        {
            SPRoleDefinition definition = Items.FirstOrDefault(d => d.Id == id);
            if (definition == null) throw new SPException("Cannot find the role definition with id " + id + ".");
            return definition;
        }

        /// <summary>Adds a copy of the definition under a new id.</summary>
        public void Add(SPRoleDefinition role)
        {
            if (Find(role.Name) != null)
                throw new SPException("The role definition " + role.Name + " already exists.");
            Items.Add(role.CopyTo(Administration.SPFarm.Local.NextId()));
        }

        public void Delete(string name) { Remove(this[name]); }

        public void DeleteById(int id) { Remove(GetById(id)); }

        /// <summary>Removes the definition and every binding to it in the site collection.</summary>
        private void Remove(SPRoleDefinition definition)
        {
            Items.Remove(definition);
            foreach (SPSecurableObject securable in web.Site.Securables())
                foreach (SPRoleAssignment assignment in securable.RoleAssignments.Items)
                    assignment.RoleDefinitionBindings.Remove(definition);
        }

        public void BreakInheritance(bool copyRoleDefinitions, bool keepRoleAssignments)
        {
            web.BreakRoleDefinitionInheritance(copyRoleDefinitions, keepRoleAssignments);
        }

        /// <summary>
        /// Does nothing here, unlike SharePoint, where Update saves the collection's changes.
        /// </summary>
        public void Update() { }

        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class SPRoleDefinitionBindingCollection : IEnumerable
    {
        internal readonly List<SPRoleDefinition> Items = new List<SPRoleDefinition>();

        public int Count { get { return Items.Count; } }

        public void Add(SPRoleDefinition roleDefinition)
        {
            if (!Contains(roleDefinition)) Items.Add(roleDefinition);
        }

        public void Remove(SPRoleDefinition roleDefinition)
        {
            Items.RemoveAll(d => d.Id == roleDefinition.Id);
        }

        public void RemoveAll() { Items.Clear(); }

        public bool Contains(SPRoleDefinition roleDefinition)
        {
            return Items.Any(d => d.Id == roleDefinition.Id);
        }

        /// <summary>Points each binding at the definition with its id in the collection, dropping the others.</summary>
        internal void Rebind(SPRoleDefinitionCollection definitions)
        {
            List<SPRoleDefinition> bound = Items.Select(d => definitions.Items.FirstOrDefault(o => o.Id == d.Id)).Where(d => d != null).ToList();
            Items.Clear();
            Items.AddRange(bound);
        }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class SPRoleAssignment
    {
        public SPPrincipal Member { get; private set; }
        public SPSecurableObject Parent { get; internal set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }

        public SPRoleAssignment(SPPrincipal principal)
        {
            Member = principal;
            RoleDefinitionBindings = new SPRoleDefinitionBindingCollection();
        }

        public void ImportRoleDefinitionBindings(SPRoleDefinitionBindingCollection roleDefinitionBindings)
        {
            foreach (SPRoleDefinition definition in roleDefinitionBindings) RoleDefinitionBindings.Add(definition);
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, where Update saves changes to the assignment's
        /// bindings; here Add and Remove on the bindings take effect at once.
        /// </summary>
        public void Update() { }
    }

    public class SPRoleAssignmentCollection : IEnumerable
    {
        private readonly SPSecurableObject parent;
        internal readonly List<SPRoleAssignment> Items = new List<SPRoleAssignment>();

        internal SPRoleAssignmentCollection(SPSecurableObject parent) { this.parent = parent; }

        public int Count { get { return Items.Count; } }

        /// <summary>Throws where the principal has no assignment here.</summary>
        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal)
        {
            SPRoleAssignment assignment = principal == null ? null : Items.FirstOrDefault(a => a.Member.ID == principal.ID);
            if (assignment == null) throw new ArgumentException("The principal has no role assignment here.");
            return assignment;
        }

        /// <summary>Adds the assignment; one for a principal that is already assigned merges into it.</summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            SPRoleAssignment existing = Items.FirstOrDefault(a => a.Member.ID == roleAssignment.Member.ID);
            if (existing != null)
            {
                existing.ImportRoleDefinitionBindings(roleAssignment.RoleDefinitionBindings);
                return;
            }
            roleAssignment.Parent = parent;
            Items.Add(roleAssignment);
        }

        public void Remove(int index) { Items.RemoveAt(index); }

        public void Remove(SPPrincipal principal)
        {
            if (principal != null) Items.RemoveAll(a => a.Member.ID == principal.ID);
        }

        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public interface ISecurableObject
    {
        SPRoleAssignmentCollection RoleAssignments { get; }
        bool HasUniqueRoleAssignments { get; }
        void BreakRoleInheritance(bool copyRoleAssignments);
        void ResetRoleInheritance();
    }

    /// <summary>A web, list or item: its own role assignments, or its parent's while it inherits them.</summary>
    public abstract class SPSecurableObject : ISecurableObject
    {
        private SPRoleAssignmentCollection roleAssignments;

        internal abstract SPSecurableObject ParentSecurable { get; }
        internal abstract SPWeb Web { get; }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return roleAssignments ?? ParentSecurable.RoleAssignments; }
        }

        public bool HasUniqueRoleAssignments { get { return roleAssignments != null; } }

        /// <summary>Starts the object's own assignments: a copy of the inherited ones, or none.</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (HasUniqueRoleAssignments) return;
            SPRoleAssignmentCollection own = new SPRoleAssignmentCollection(this);
            if (copyRoleAssignments && ParentSecurable != null)
                foreach (SPRoleAssignment inherited in ParentSecurable.RoleAssignments.Items)
                {
                    SPRoleAssignment copy = new SPRoleAssignment(inherited.Member);
                    copy.ImportRoleDefinitionBindings(inherited.RoleDefinitionBindings);
                    own.Add(copy);
                }
            roleAssignments = own;
        }

        public virtual void ResetRoleInheritance()
        {
            if (ParentSecurable == null) throw new SPException("The root web cannot inherit permissions.");
            roleAssignments = null;
        }

        /// <summary>Whether the current user holds all the permissions, directly or through a group.</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // The stub's mask comes only from role assignments, so a site collection administrator
            // without an assignment gets false here, unlike SharePoint, which gives such
            // administrators every permission.
            return (GetPermissions(Web.CurrentUser) & permissionMask) == permissionMask;
        }

        internal SPBasePermissions GetPermissions(SPUser user)
        {
            SPBasePermissions permissions = SPBasePermissions.EmptyMask;
            foreach (SPRoleAssignment assignment in RoleAssignments.Items)
            {
                SPGroup group = assignment.Member as SPGroup;
                if (assignment.Member.ID == user.ID || (group != null && group.Users.Items.Contains(user)))
                    foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings.Items)
                        permissions |= definition.BasePermissions;
            }
            return permissions;
        }
    }
}
