/*
 * Exercises Templates.ApplySecurityTemplate, which reads a named template from XML and creates
 * users and groups, role definitions and role assignments on webs, lists and items. It also covers
 * the web feature that applies one template on activation and undoes it on deactivation. xUnit
 * builds a new instance per test, so the constructor starts the host before each one. Each test
 * applies a small template to the team site or a sub web and inspects the result. Bindings and
 * Members sort their output so assertions do not depend on assignment order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;
using SharePoint.Security;
using Xunit;

namespace SharePoint.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Web-scoped feature whose activation and deactivation both apply templates.
        /// </summary>
        private static readonly Guid FeatureId = new Guid("8a6f2c3d-5b1e-4f7a-9c2d-3e4f5a6b7c8d");
        private readonly SPWeb web;

        public SecurityTests()
        {
            Host.Start();
            web = Host.TeamSite;
        }

        /// <summary>
        /// Wraps the fragment in a Security root in a test namespace and always requests the
        /// template named T. A null keyword map becomes an empty one, so callers pass only the
        /// substitutions under test.
        /// </summary>
        private static void Apply(SPWeb web, string template, Dictionary<string, string> keyWords = null)
        {
            XmlDocument schema = new XmlDocument();
            schema.LoadXml("<Security xmlns='urn:test'>" + template + "</Security>");
            Templates.ApplySecurityTemplate(web, schema, "T", keyWords ?? new Dictionary<string, string>());
        }

        /// <summary>
        /// Gathers every definition name bound to the member across all of its assignments. A
        /// member with no assignment gives an empty array.
        /// </summary>
        private static string[] Bindings(ISecurableObject securable, string member)
        {
            return securable.RoleAssignments.Cast<SPRoleAssignment>().Where(a => a.Member.Name == member)
                .SelectMany(a => a.RoleDefinitionBindings.Cast<SPRoleDefinition>().Select(d => d.Name)).OrderBy(n => n).ToArray();
        }

        private static string[] Members(ISecurableObject securable)
        {
            return securable.RoleAssignments.Cast<SPRoleAssignment>().Select(a => a.Member.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void FeatureAppliesTheActivateTemplateAndTheDeactivateTemplate()
        {
            SPList articles = web.Lists["Articles"];

            web.Features.Add(FeatureId);

            SPGroup editors = web.SiteGroups["Editors"];
            // Holds the template's editor followed by the user running the feature, in that order.
            Assert.Equal(new[] { "EXAMPLE\\editor", Host.CurrentUser }, editors.Users.Cast<SPUser>().Select(u => u.LoginName));
            Assert.Equal("Members of this group edit the articles.", editors.Description);
            Assert.True(editors.AllowMembersEditMembership);
            Assert.Contains(editors, web.AssociatedGroups);
            Assert.Equal("Example Editor", web.SiteUsers["EXAMPLE\\editor"].Name);
            SPBasePermissions edit = web.RoleDefinitions["Edit Articles"].BasePermissions;
            // Read's bits widened with adding and editing list items; the equality fails if any
            // other bit is set.
            Assert.Equal(web.RoleDefinitions["Read"].BasePermissions | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems, edit);
            Assert.Equal(new[] { "Edit Articles" }, Bindings(web, "Editors"));
            Assert.Equal(new[] { "Contribute" }, Bindings(articles, "Editors"));
            // The visitors group is missing from the list, which shows the list broke inheritance
            // and dropped that parent assignment.
            Assert.DoesNotContain("Team Site Visitors", Members(articles));
            Assert.Equal(new[] { "Example Editor" }, Members(articles.GetItemById(1)));
            Assert.Equal(new[] { "Approve", "Contribute" }, Bindings(articles.GetItemById(2), "Editors"));

            // Deactivation must undo everything: the group, the user and the definition disappear,
            // and the web, the list and both items inherit again.
            web.Features.Remove(FeatureId);

            // Lookups of a missing name throw SPException instead of returning null, so absence is
            // asserted through the throw.
            Assert.Throws<SPException>(() => web.SiteGroups["Editors"]);
            Assert.Throws<SPException>(() => web.SiteUsers["EXAMPLE\\editor"]);
            Assert.Throws<SPException>(() => web.RoleDefinitions["Edit Articles"]);
            Assert.DoesNotContain("Editors", Members(web));
            Assert.False(articles.HasUniqueRoleAssignments);
            Assert.False(articles.GetItemById(1).HasUniqueRoleAssignments);
            Assert.False(articles.GetItemById(2).HasUniqueRoleAssignments);
        }

        [Fact]
        public void TemplateIsFoundByNameOrThroughItsAlias()
        {
            // The fragment holds only a template named Other, so the lookup of T fails with a
            // plain Exception that names T.
            Exception missing = Assert.Throws<Exception>(() => Apply(web, "<Template Name='Other' />"));
            Assert.Equal("Missing template T", missing.Message);

            // T has no content of its own and points to Real through Alias, so Real's principals
            // are applied; the aliased user existing afterwards proves the redirect.
            Apply(web, "<Template Name='T' Alias='Real' /><Template Name='Real'><Principals><Users><User LoginName='EXAMPLE\\aliased' /></Users></Principals></Template>");
            Assert.Equal("EXAMPLE\\aliased", web.SiteUsers["EXAMPLE\\aliased"].LoginName);
        }

        [Fact]
        public void CurrentUserAndCallerKeywordsAreSubstituted()
        {
            // Keys work with or without braces: Name fills {Name}, {Login} fills itself, and
            // {CurrentUser} is filled without being passed.
            Apply(web, "<Template Name='T'><Principals><Groups><Group Name='{Name}'><Owner LoginName='{CurrentUser}' />"
                + "<Users><User LoginName='{Login}' /></Users></Group></Groups></Principals></Template>",
                new Dictionary<string, string> { { "Name", "Reviewers" }, { "{Login}", "EXAMPLE\\reviewer" } });

            SPGroup reviewers = web.SiteGroups["Reviewers"];
            // {CurrentUser} resolved to the account running the test.
            Assert.Equal("administrator", reviewers.Owner.Name);
            Assert.Equal("EXAMPLE\\reviewer", Assert.Single(reviewers.Users.Cast<SPUser>()).LoginName);
        }

        [Fact]
        public void GroupWithoutOwnerIsNotCreatedButTheOthersAre()
        {
            // Orphans has no Owner element. The error is raised only after Owned is handled, so
            // one bad group does not stop the others.
            Exception error = Assert.Throws<Exception>(() => Apply(web, "<Template Name='T'><Principals><Groups><Group Name='Orphans' /><Group Name='Owned'><Owner Name='Team Site Owners' /></Group>"
                + "</Groups></Principals></Template>"));

            Assert.Equal("No owner is specified to create group Orphans!", error.Message);

            Assert.Throws<SPException>(() => web.SiteGroups["Orphans"]);
            Assert.Equal("Team Site Owners", web.SiteGroups["Owned"].Owner.Name);
        }

        [Fact]
        public void MergeAddsBindingsAndItsAbsenceReplacesThem()
        {
            // {0} is the slot for the Merge attribute on RoleDefinitionBindings.
            const string assign = "<Template Name='T'><Topology><Web><RoleAssignments><RoleAssignment Member='Team Site Members' Type='SiteGroup'>"
                + "<RoleDefinitionBindings{0}><RoleDefinition Name='Read' /></RoleDefinitionBindings></RoleAssignment></RoleAssignments></Web></Topology></Template>";

            // With Merge true, Read is added beside the members group's existing Contribute
            // binding.
            Apply(web, string.Format(assign, " Merge='true'"));
            Assert.Equal(new[] { "Contribute", "Read" }, Bindings(web, "Team Site Members"));

            // Without Merge the bindings are replaced, leaving Read alone.
            Apply(web, string.Format(assign, ""));
            Assert.Equal(new[] { "Read" }, Bindings(web, "Team Site Members"));

            // Merge accepts only a strict boolean: '1' throws FormatException before Design is
            // bound, unlike the inheritance flags below, which accept 1, yes and 0.
            Assert.Throws<FormatException>(() => Apply(web, string.Format(assign.Replace("Name='Read'", "Name='Design'"), " Merge='1'")));
            Assert.Equal(new[] { "Read" }, Bindings(web, "Team Site Members"));
        }

        [Fact]
        public void BreakInheritanceAndCopyValuesDecideTheListsAssignments()
        {
            SPList articles = web.Lists["Articles"];
            SPList comments = web.Lists["Comments"];
            // Articles breaks inheritance and copies the parent's assignments; Comments breaks
            // with 'yes' and no copy, so only the writer remains.
            const string lists = "<Template Name='T'><Topology><Web><Lists>"
                + "<List Name='Articles'><RoleAssignments CopyParentRoleAssignments='1' /></List>"
                + "<List Name='Comments'><RoleAssignments BreakInheritance='yes'><RoleAssignment Member='EXAMPLE\\writer' Type='User'>"
                + "<RoleDefinitionBindings><RoleDefinition Predefined='Contribute' /></RoleDefinitionBindings></RoleAssignment></RoleAssignments></List>"
                + "</Lists></Web></Topology></Template>";

            Apply(web, lists);

            Assert.Equal(Members(web), Members(articles));
            Assert.True(articles.HasUniqueRoleAssignments);
            // Members compares display names, and the login EXAMPLE\writer shows as writer.
            Assert.Equal(new[] { "writer" }, Members(comments));

            // 'False' and '0' both read as false, so both lists inherit again.
            Apply(web, "<Template Name='T'><Topology><Web><Lists><List Name='Articles'><RoleAssignments BreakInheritance='False' /></List>"
                + "<List Name='Comments'><RoleAssignments BreakInheritance='0' /></List></Lists></Web></Topology></Template>");

            Assert.False(articles.HasUniqueRoleAssignments);
            Assert.False(comments.HasUniqueRoleAssignments);
        }

        [Fact]
        public void SubWebRoleDefinitionsAreCopiedOrStartEmptyAndInheritAgain()
        {
            SPWeb copied = web.Webs.Add("copied");
            SPWeb empty = web.Webs.Add("empty");
            // {0} receives the copy flags; Own grants ViewPages only.
            const string definitions = "<Template Name='T'><Topology><Web><RoleDefinitions{0}><RoleDefinition Name='Own' ViewPages='true' />"
                + "</RoleDefinitions></Web></Topology></Template>";

            // copied keeps the parent's definitions and assignments, while empty breaks with
            // neither, so it holds only Own and has no members.
            Apply(copied, string.Format(definitions, " CopyParentRoleDefinitions='true' CopyParentRoleAssignments='true'"));
            Apply(empty, string.Format(definitions, ""));

            Assert.True(copied.HasUniqueRoleDefinitions);
            // The parent's definitions plus Own.
            Assert.Equal(web.RoleDefinitions.Cast<SPRoleDefinition>().Count() + 1, copied.RoleDefinitions.Cast<SPRoleDefinition>().Count());
            Assert.Equal(new[] { "Full Control" }, Bindings(copied, "Team Site Owners"));
            Assert.Equal(new[] { "Own" }, empty.RoleDefinitions.Cast<SPRoleDefinition>().Select(d => d.Name));
            Assert.Empty(Members(empty));
            // Own exists only on the sub web; the parent gains nothing.
            Assert.Throws<SPException>(() => web.RoleDefinitions["Own"]);

            // BreakInheritance false on RoleDefinitions makes the sub web inherit definitions
            // again, and its assignments inherit with them.
            Apply(copied, "<Template Name='T'><Topology><Web><RoleDefinitions BreakInheritance='false' /></Web></Topology></Template>");
            Assert.False(copied.HasUniqueRoleDefinitions);
            Assert.False(copied.HasUniqueRoleAssignments);
        }

        [Fact]
        public void PredefinedDefinitionsSetAndClearPermissionBitsFromTheirBase()
        {
            // Lean Contribute starts from Contribute at the site collection, clears
            // DeleteListItems and sets ManageLists. The unnamed Read entry edits Read itself.
            // Scratch has no base and starts with no bits; the lowercase addlistitems still sets
            // its bit, while Open='yes' leaves Open clear.
            Apply(web, "<Template Name='T'><Topology><Web><RoleDefinitions>"
                + "<RoleDefinition Name='Lean Contribute' Predefined='Contribute' PredefinedBase='SiteCollection' DeleteListItems='false' ManageLists='true' />"
                + "<RoleDefinition Predefined='Read' ViewVersions='False' Description='Read without versions' />"
                + "<RoleDefinition Name='Scratch' addlistitems='true' Open='yes' />"
                + "</RoleDefinitions></Web></Topology></Template>");

            SPBasePermissions contribute = web.RoleDefinitions["Contribute"].BasePermissions;
            Assert.Equal((contribute & ~SPBasePermissions.DeleteListItems) | SPBasePermissions.ManageLists, web.RoleDefinitions["Lean Contribute"].BasePermissions);
            SPRoleDefinition read = web.RoleDefinitions["Read"];
            Assert.Equal(1073741826, read.Id);
            // ViewVersions='False' cleared that bit on the existing Read definition.
            Assert.Equal(0, (long)(read.BasePermissions & SPBasePermissions.ViewVersions));
            Assert.Equal("Read without versions", read.Description);
            Assert.Equal(SPBasePermissions.AddListItems, web.RoleDefinitions["Scratch"].BasePermissions);
        }

        [Fact]
        public void UnknownPredefinedNameStopsTheAssignment()
        {
            SPWeb sub = web.Webs.Add("sub");
            // Reader is not among the parent web's definitions, so the lookup fails with a message
            // naming both the predefined name and the base.
            Exception error = Assert.Throws<Exception>(() => Apply(sub, "<Template Name='T'><Topology><Web><RoleAssignments><RoleAssignment Member='Team Site Visitors' Type='SiteGroup'>"
                + "<RoleDefinitionBindings><RoleDefinition Predefined='Reader' PredefinedBase='ParentWeb' /></RoleDefinitionBindings></RoleAssignment>"
                + "</RoleAssignments></Web></Topology></Template>"));

            Assert.Equal("Could not find role definition Reader in ParentWeb", error.Message);

            // Inheritance was broken before the binding failed, and no assignment was added, so
            // the sub web is left with unique but empty assignments.
            Assert.True(sub.HasUniqueRoleAssignments);
            Assert.Empty(Members(sub));
        }

        [Fact]
        public void PredefinedAssignmentsCopyTheBaseObjectsBindings()
        {
            SPList articles = web.Lists["Articles"];
            // The list breaks inheritance without copying. Empty bindings copy the associated
            // members group's bindings from the parent securable, while the owners' explicit Read
            // replaces theirs.
            Apply(web, "<Template Name='T'><Topology><Web><Lists><List Name='Articles'><RoleAssignments>"
                + "<RoleAssignment Predefined='Associated Member' PredefinedBase='ParentSecurable' Type='SiteGroup'><RoleDefinitionBindings /></RoleAssignment>"
                + "<RoleAssignment Predefined='Associated Owner' PredefinedBase='CurrentWeb' Type='SiteGroup'>"
                + "<RoleDefinitionBindings><RoleDefinition Predefined='Read' /></RoleDefinitionBindings></RoleAssignment>"
                + "</RoleAssignments></List></Lists></Web></Topology></Template>");

            Assert.Equal(new[] { "Team Site Members", "Team Site Owners" }, Members(articles));
            Assert.Equal(new[] { "Contribute" }, Bindings(articles, "Team Site Members"));
            Assert.Equal(new[] { "Read" }, Bindings(articles, "Team Site Owners"));
        }

        [Fact]
        public void RemovalsTakeUsersGroupsAssignmentsAndDefinitions()
        {
            // The user created and then removed in the same block ends absent, so entries run in
            // document order. Member='*' removes every site group assignment copied from the web,
            // and since all of them were groups, none remain.
            Apply(web, "<Template Name='T'><Principals><Users><User LoginName='EXAMPLE\\gone' /><Remove LoginName='EXAMPLE\\gone' /></Users>"
                + "<Groups><Remove Name='Team Site Visitors' /></Groups></Principals>"
                + "<Topology><Web><RoleDefinitions><Remove Predefined='Design' /><Remove Name='View Only' /></RoleDefinitions>"
                + "<Lists><List Name='Articles'><RoleAssignments CopyParentRoleAssignments='true'><Remove Member='*' Type='SiteGroup' /></RoleAssignments></List>"
                + "</Lists></Web></Topology></Template>");

            Assert.Throws<SPException>(() => web.SiteUsers["EXAMPLE\\gone"]);
            Assert.Throws<SPException>(() => web.SiteGroups["Team Site Visitors"]);
            // Removing the visitors group also clears the web's associated visitor group.
            Assert.Null(web.AssociatedVisitorGroup);
            Assert.Throws<SPException>(() => web.RoleDefinitions.GetById(1073741828));
            Assert.Throws<SPException>(() => web.RoleDefinitions["View Only"]);
            Assert.True(web.Lists["Articles"].HasUniqueRoleAssignments);
            Assert.Empty(Members(web.Lists["Articles"]));
        }

        [Fact]
        public void QueriedItemsGetTheirOwnAssignments()
        {
            SPList articles = web.Lists["Articles"];
            // Only matched items receive unique assignments: item 1 matches, while item 2 does not
            // and keeps inheriting.
            Apply(web, "<Template Name='T'><Topology><Web><Lists><List Name='Articles'><Queries><Query>"
                + "<CAML><Where><Or><Eq><FieldRef Name='Title' /><Value Type='Text'>first ARTICLE</Value></Eq><Gt><FieldRef Name='ID' /><Value Type='Counter'>5</Value></Gt></Or></Where></CAML>"
                + "<RoleAssignments><RoleAssignment Member='EXAMPLE\\reader' Type='User'><RoleDefinitionBindings><RoleDefinition Name='Read' /></RoleDefinitionBindings>"
                + "</RoleAssignment></RoleAssignments></Query></Queries></List></Lists></Web></Topology></Template>");

            Assert.Equal(new[] { "reader" }, Members(articles.GetItemById(1)));
            Assert.False(articles.GetItemById(2).HasUniqueRoleAssignments);
        }

        [Fact]
        public void LocalizedStringsResolveResourcesOnly()
        {
            // Only $Resources:File,Key strings are looked up; an unknown key returns the input
            // unchanged, as plain text does.
            Assert.Equal("Members of this group edit the articles.", Templates.GetLocalizedString(web, "$Resources:SharePoint.Security,EditorsDescription"));
            Assert.Equal("$Resources:SharePoint.Security,Missing", Templates.GetLocalizedString(web, "$Resources:SharePoint.Security,Missing"));
            Assert.Equal("Plain text", Templates.GetLocalizedString(web, "Plain text"));
        }
    }
}
