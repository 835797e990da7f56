/*
 * Applies a named security template from an XML document to a SharePoint web. It substitutes
 * keyword placeholders in the XML text, then, under elevated privileges, reopens the web and
 * selects the template, following at most one Alias redirect. The template's Principals section
 * (users, groups, group settings and removals) is applied before its Topology section (web
 * associations, role definitions, and role assignments on the web, its lists, listed items and
 * query results). The helpers share two thread-static fields: ns, which maps the "p" prefix for
 * every XPath query, and LCID, the language used to resolve "$Resources:" attribute values.
 * ApplySecurityTemplate sets both before any helper runs, so the helpers only work when called
 * from inside it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace SharePoint.Security
{
  /// <summary>
  /// All members are static. The public entry points are the ApplySecurityTemplate overloads and
  /// GetLocalizedString; every other member is a helper reached from ApplySecurityTemplate.
  /// </summary>
  public class Templates
  {
    /// <summary>
    /// Per-thread language id read by LocalizedValue. Zero is the marker for "not set yet".
    /// </summary>
    [ThreadStatic]
    private static uint _lcid=0;
    /// <summary>
    /// Gives the language id for resource lookups. ApplySecurityTemplate assigns the web's
    /// language; before that, a thread falls back to the invariant culture.
    /// </summary>
    private static uint LCID
    {
      get
      {
        // The first read on a thread that has no stored value caches the invariant culture's LCID,
        // so later reads return that same value until the setter replaces it.
        if(_lcid==0)
          _lcid = Convert.ToUInt32(CultureInfo.InvariantCulture.LCID);

        return _lcid;
      }
      // Written once per run from the elevated web's Language, so every later LocalizedValue call
      // on this thread resolves strings in that web's language.
      set { _lcid = value; }
    }
    /// <summary>
    /// Null on a thread until ApplySecurityTemplate assigns it. Each helper's SelectNodes and
    /// SelectSingleNode call passes it to resolve "p:".
    /// </summary>
    [ThreadStatic]
    private static XmlNamespaceManager ns;

    /// <summary>
    /// Substitutes one placeholder by editing the serialized XML and parsing the result into a new
    /// document, which is returned in place of the input. The value is inserted unescaped, so it
    /// must already be valid XML at the spot it replaces; otherwise LoadXml throws.
    /// </summary>
    private static XmlDocument ResolveKeyword(XmlDocument schema, string key, string value)
    {
      string newSchema = schema.OuterXml;
      // Braces are added when missing, so "Site" and "{Site}" both target the text "{Site}".
      // "{CurrentUser}" passes through unchanged.
      if (!key.StartsWith("{"))
        key = "{" + key;
      if (!key.EndsWith("}"))
        key += "}";
      // Every occurrence anywhere in the text is replaced, including occurrences inside element
      // and attribute names, not only in attribute values.
      newSchema = newSchema.Replace(key, value);
      schema = new XmlDocument();
      // With no resolver, the reparsed document does not fetch external DTDs or entities.
      schema.XmlResolver = null;
      schema.LoadXml(newSchema);
      return schema;
    }
    /// <summary>
    /// Only the {CurrentUser} placeholder is substituted, because the keyword dictionary is empty.
    /// </summary>
    public static void ApplySecurityTemplate(SPWeb web, XmlDocument schema, string template)
    {
      ApplySecurityTemplate(web, schema, template, new Dictionary<string, string>());
    }
    
    /// <summary>
    /// Core entry point. Keyword substitution runs as the caller; all reads and writes of
    /// SharePoint objects run under elevated privileges against a freshly opened web with the same
    /// IDs.
    /// </summary>
    public static void ApplySecurityTemplate(SPWeb web, XmlDocument schema, string template, Dictionary<string,string> keyWords)
    {
      // Thrown for a null document and also for a document with no root element, since the XPath
      // queries below need the root's namespace.
      if(schema==null || schema.DocumentElement==null)
        throw new NullReferenceException("Xml document is null");

      // The caller's login name is read here, outside the elevated delegate, so it is the calling
      // user rather than the elevated account. Because this runs first, a "CurrentUser" entry in
      // keyWords finds nothing left to replace.
      schema = ResolveKeyword(schema, "{CurrentUser}", web.CurrentUser.LoginName);
      // Each keyword triggers its own replace-and-reparse pass, in dictionary enumeration order. A
      // value that contains another key's placeholder is replaced again only if that key's pass
      // comes later.
      foreach (string key in keyWords.Keys)
      {
        schema = ResolveKeyword(schema, key, keyWords[key]);
      }
      // Objects created inside the delegate carry the elevated identity, which is why the site and
      // web are reopened by ID. The web passed in keeps the caller's context.
      SPSecurity.RunWithElevatedPrivileges(delegate()
      {
        using (SPSite site = new SPSite(web.Site.ID))
        {
          using (SPWeb elevatedWeb = site.OpenWeb(web.ID))
          {
            // ns is static per thread and is rebuilt on every call. All helpers below resolve the "p"
            // prefix through it, so they work only inside this call and assume the template root's
            // namespace.
            ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("p", schema.DocumentElement.NamespaceURI);
            // The template name is embedded inside double quotes in the XPath expression, so a
            // name containing a double quote makes the expression invalid.
            XmlNode root = schema.SelectSingleNode(string.Format("/p:Security/p:Template[@Name=\"{0}\"]", template), ns);
            if (root == null)
              throw new Exception(string.Format("Missing template {0}", template));
            // An Alias is followed once. For example, Name="Team" Alias="Base" makes the
            // Principals and Topology queries below use the "Base" template; an Alias on "Base"
            // itself is ignored.
            XmlAttribute attribute = root.Attributes["Alias"];
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value))
            {
              template = attribute.Value;
              root = schema.SelectSingleNode(string.Format("/p:Security/p:Template[@Name=\"{0}\"]", template), ns);
              if (root == null)
                throw new Exception(string.Format("Missing template {0}", template));
            }
            // Stored in the thread's static LCID so LocalizedValue resolves resource strings in the
            // web's language for the rest of this run.
            LCID = elevatedWeb.Language;
            // Holds the first exception from either section, so both sections get a chance to run
            // before anything is thrown.
            Exception error = null;

            // Principals come before Topology, so groups and users created here already exist when
            // associations and role assignments look them up by name.
            XmlNode node = schema.SelectSingleNode(string.Format("/p:Security/p:Template[@Name=\"{0}\"]/p:Principals", template), ns);
            if (node != null)
            {
              // A failure while applying principals is caught here so that the topology section
              // below still runs; it is thrown once the topology is applied.
              try
              {
                ApplyPrincipals(elevatedWeb, node);
              }
              catch (Exception ex)
              { error = ex; }

            }

            // The topology is applied even when the principals section failed.
            node = schema.SelectSingleNode(string.Format("/p:Security/p:Template[@Name=\"{0}\"]/p:Topology", template), ns);
            if (node != null)
            {
              try
              {
                ApplyTopology(elevatedWeb, node);
              }
              catch (Exception ex)
              { if (error == null) error = ex; }
            }
            // When both sections failed, the Principals exception is the one thrown; a Topology
            // failure surfaces only if Principals succeeded.
            if (error != null)
              throw error;
          }
        }
      });
    }

    /// <summary>
    /// Loads the template from a file path with external resolution disabled, then applies it with
    /// no extra keywords.
    /// </summary>
    public static void ApplySecurityTemplate(SPWeb web, string fileName, string template)
    {
      XmlDocument schema = new XmlDocument();
      schema.XmlResolver = null;
      schema.Load(fileName);
      ApplySecurityTemplate(web, schema, template, new Dictionary<string, string>());
    }
    /// <summary>
    /// Same as the file overload above, but forwards the caller's keyword substitutions.
    /// </summary>
    public static void ApplySecurityTemplate(SPWeb web, string fileName, string template, Dictionary<string,string> keyWords)
    {
      XmlDocument schema = new XmlDocument();
      schema.XmlResolver = null;
      schema.Load(fileName);
      ApplySecurityTemplate(web, schema, template, keyWords);
    }
    /// <summary>
    /// Matching is case-sensitive. An unrecognised association value changes nothing, but the web
    /// is still updated.
    /// </summary>
    private static void AssignPrincipalAsAssociated(SPWeb web, SPGroup group, string association)
    {
      switch (association)
      {
        case "Owner":
          web.AssociatedOwnerGroup = group;
          break;
        case "Member":
          web.AssociatedMemberGroup = group;
          break;
        case "Visitor":
          web.AssociatedVisitorGroup = group;
          break;
        case "General":
          // "General" adds the group to the web's list of associated groups instead of filling one
          // of the three single slots.
          web.AssociatedGroups.Add(group);
          break;
      }
      web.Update();
    }
    /// <summary>
    /// Runs web associations, then role definitions, then web role assignments, then per-list work.
    /// Role definitions come before any assignment, so bindings that name roles defined in the same
    /// template can resolve them.
    /// </summary>
    private static void ApplyTopology(SPWeb web, XmlNode definition)
    {
      XmlNode associationsNode = definition.SelectSingleNode("./p:Web/p:Associations", ns);
      if (associationsNode != null)
        ApplyAssociations(web, associationsNode);
      XmlNode roleDefinitionsNode = definition.SelectSingleNode("./p:Web/p:RoleDefinitions", ns);
      if (roleDefinitionsNode != null)
        ApplyRoleDefinitions(web, roleDefinitionsNode);
      XmlNode roleAssignmentsNode = definition.SelectSingleNode("./p:Web/p:RoleAssignments", ns);
      if (roleAssignmentsNode != null)
        ApplyRoleAssignments(web, web, roleAssignmentsNode);

      // Each List is found by its localized Name through the web's list indexer. Role assignments
      // are applied to the list first, then to the items listed by ID, then to the items matched
      // by each query.
      XmlNodeList lists = definition.SelectNodes("./p:Web/p:Lists/p:List", ns);
      if (lists != null && lists.Count > 0)
      {
        foreach (XmlNode list in lists)
        {
          string listName = LocalizedValue(list.Attributes, "Name");
          SPList splist = web.Lists[listName];
          XmlNode roleAssignments = list.SelectSingleNode("./p:RoleAssignments", ns);
          if (roleAssignments != null)
            ApplyRoleAssignments(web, splist, roleAssignments);
          XmlNodeList items = list.SelectNodes("./p:Items/p:Item", ns);
          if (items != null && items.Count > 0)
          {
            foreach (XmlNode item in items)
            {
              // The ID attribute is required. A missing attribute throws NullReferenceException,
              // and non-numeric text throws FormatException, which ends the whole topology
              // section.
              int ID = Convert.ToInt32(item.Attributes["ID"].Value);
              SPListItem lItem = splist.GetItemById(ID);
              roleAssignments = item.SelectSingleNode("./p:RoleAssignments", ns);
              if (roleAssignments != null)
                ApplyRoleAssignments(web, lItem, roleAssignments);
            }
          }
          // Each Query must contain a CAML element, or the SelectSingleNode result is null and
          // reading InnerXml throws. A query with empty CAML is skipped entirely.
          XmlNodeList queries = list.SelectNodes("./p:Queries/p:Query", ns);
          if (queries != null && queries.Count > 0)
          {
            foreach (XmlNode query in queries)
            {
              SPQuery spQuery = new SPQuery();
              // InnerXml takes the markup inside the CAML element and passes it to SPQuery.Query
              // as is.
              string caml = query.SelectSingleNode("./p:CAML", ns).InnerXml;
              if (!string.IsNullOrEmpty(caml))
              {
                spQuery.Query = caml;
                SPListItemCollection listItems = splist.GetItems(spQuery);
                roleAssignments = query.SelectSingleNode("./p:RoleAssignments", ns);
                if (roleAssignments != null)
                {

                  // Every item the query returns gets the same RoleAssignments block, including
                  // inheritance breaking when the item does not already have unique assignments.
                  foreach (SPListItem item in listItems)
                    ApplyRoleAssignments(web, item,
                                         roleAssignments);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Name and AssociateAs are required and read raw, without resource localization. Type defaults
    /// to "SiteGroup"; any other Type value looks the group up in web.Groups instead of the site
    /// groups.
    /// </summary>
    private static void ApplyAssociations(SPWeb web, XmlNode webAssociations)
    {
      XmlNodeList associations = webAssociations.SelectNodes("./p:Association", ns);
      if (associations != null && associations.Count > 0)
      {
        foreach (XmlNode association in associations)
        {
          string groupName = association.Attributes["Name"].Value;
          string associateAs = association.Attributes["AssociateAs"].Value;
          string groupType = association.Attributes["Type"] == null ? "SiteGroup" : association.Attributes["Type"].Value;
          SPGroup group;
          if (groupType == "SiteGroup")
            group = web.SiteGroups[groupName];
          else
            group = web.Groups[groupName];
          AssignPrincipalAsAssociated(web, group, associateAs);
        }
      }
    }
    /// <summary>
    /// Order: users are ensured and updated, listed web users are removed, groups are created or
    /// updated, listed groups are removed, and finally the first error from group processing is
    /// thrown.
    /// </summary>
    private static void ApplyPrincipals(SPWeb web, XmlNode definition)
    {
      XmlNodeList users = definition.SelectNodes("./p:Users/p:User", ns);
      if (users != null && users.Count > 0)
      {
        foreach (XmlNode user in users)
        {
          ApplyUserNode(web, user);
        }
      }
      // A Remove entry with an empty or missing LoginName is skipped.
      XmlNodeList usersToRemove = definition.SelectNodes("./p:Users/p:Remove", ns);
      if (usersToRemove != null && usersToRemove.Count > 0)
      {
        foreach (XmlNode user in usersToRemove)
        {
          string loginName = LocalizedValue(user.Attributes, "LoginName");
          if (!string.IsNullOrEmpty(loginName))
            web.Users.Remove(loginName);
        }
      }

      XmlNodeList groups = definition.SelectNodes("./p:Groups/p:Group", ns);
      Exception groupError = null;
      if (groups != null && groups.Count > 0)
      {
        foreach (XmlNode group in groups)
        {
          // Owner resolution: a Name attribute makes that site group the owner, and otherwise a
          // LoginName makes the ensured user the owner. If the site group lookup throws, the same
          // node is retried as a user. With neither attribute set, owner stays null.
          SPPrincipal owner = null;
          XmlNode ownerNode = group.SelectSingleNode("./p:Owner", ns);
          if (ownerNode != null)
          {
            string ownerName = LocalizedValue(ownerNode.Attributes, "Name");
            string loginName = LocalizedValue(ownerNode.Attributes, "LoginName");
            try
            {
              if (!string.IsNullOrEmpty(ownerName))
                owner = web.SiteGroups[ownerName];
              else if (!string.IsNullOrEmpty(loginName))
                owner = ApplyUserNode(web, ownerNode);
            }
            catch
            {
              // The fallback uses the node's LoginName attribute, which may be empty when only
              // Name was given.
              owner = ApplyUserNode(web, ownerNode);
            }
          }
          // Errors for one group are caught so that the remaining groups and the removals still
          // run; the first is thrown after them.
          try
          {
            string groupName = LocalizedValue(group.Attributes, "Name");
            string description = LocalizedValue(group.Attributes, "Description");
            SPGroup grp;
            // A lookup that throws is treated as "group does not exist". The owner and a non-empty
            // name are needed only on this creation path; an existing group is updated without
            // them.
            try
            {
              grp = web.SiteGroups[groupName];
            }
            catch
            {
              if (string.IsNullOrEmpty(groupName))
                throw new Exception("The Name attribute must be set to create a group!");
              if (owner == null)
                throw new Exception(string.Format(
                                      "No owner is specified to create group {0}!", groupName));
              // The default user argument is null. The group is fetched again by name afterwards
              // so that grp refers to the stored group.
              web.SiteGroups.Add(groupName, owner, null, description);

              grp = web.SiteGroups[groupName];
            }

            // Each listed user is ensured and updated through ApplyUserNode before it is added, so
            // the user exists on the site even if it was not in the top-level Users list.
            users = group.SelectNodes("./p:Users/p:User", ns);
            if (users != null && users.Count > 0)
            {
              foreach (XmlNode user in users)
              {
                SPUser u = ApplyUserNode(web, user);
                grp.AddUser(u);
              }
            }
            usersToRemove = group.SelectNodes("./p:Users/p:Remove", ns);
            if (usersToRemove != null && usersToRemove.Count > 0)
            {
              foreach (XmlNode user in usersToRemove)
              {
                string loginName = LocalizedValue(user.Attributes, "LoginName");
                if (!string.IsNullOrEmpty(loginName))
                  grp.RemoveUser(grp.Users[loginName]);
              }
            }
            // These four flags accept only the exact strings "true" or "1"; any other value,
            // including "True", sets the flag to false. An absent attribute leaves the current
            // setting unchanged.
            if (group.Attributes["AllowMembersEditMembership"] != null)
              grp.AllowMembersEditMembership = (group.Attributes["AllowMembersEditMembership"].Value == "true" || group.Attributes["AllowMembersEditMembership"].Value == "1");
            if (group.Attributes["AllowRequestToJoinLeave"] != null)
              grp.AllowRequestToJoinLeave = (group.Attributes["AllowRequestToJoinLeave"].Value == "true" || group.Attributes["AllowRequestToJoinLeave"].Value == "1");
            if (group.Attributes["AutoAcceptRequestToJoinLeave"] != null)
              grp.AutoAcceptRequestToJoinLeave = (group.Attributes["AutoAcceptRequestToJoinLeave"].Value == "true" || group.Attributes["AutoAcceptRequestToJoinLeave"].Value == "1");
            if (group.Attributes["OnlyAllowMembersViewMembership"] != null)
              grp.OnlyAllowMembersViewMembership = (group.Attributes["OnlyAllowMembersViewMembership"].Value == "true" || group.Attributes["OnlyAllowMembersViewMembership"].Value == "1");
            // The email setting is copied verbatim from the attribute, without localization.
            if (group.Attributes["RequestToJoinLeaveEmailSetting"] != null)
              grp.RequestToJoinLeaveEmailSetting = (
                group.Attributes["RequestToJoinLeaveEmailSetting"].Value);
            grp.Update();
          }
          catch (Exception ex)
          {
            // Only the first group failure is kept; the later ones are dropped after their group
            // is abandoned.
            if (groupError == null) groupError = ex;
          }

        }
      }
      // Group removals run after every group has been created or updated. Removal failures are
      // ignored, so removing a group that does not exist has no effect.
      groups = definition.SelectNodes("./p:Groups/p:Remove", ns);
      if (groups != null && groups.Count > 0)
      {
        foreach (XmlNode group in groups)
        {
          string groupName = LocalizedValue(group.Attributes, "Name");
          if (!string.IsNullOrEmpty(groupName))
          {
            try
            {
              web.SiteGroups.Remove(groupName);
            }
            catch (Exception ex)
            {
            }
          }
        }
      }
      if (groupError != null)
        throw groupError;
    }
    /// <summary>
    /// Ensures the login at the site's root web and then at the given web, and returns the web's
    /// user. Name, Email and Notes overwrite the stored values only when non-empty, so empty or
    /// missing attributes keep the existing data. A missing LoginName is passed to EnsureUser as an
    /// empty string.
    /// </summary>
    private static SPUser ApplyUserNode(SPWeb web, XmlNode definition)
    {
      string loginName = LocalizedValue(definition.Attributes, "LoginName");
      web.Site.RootWeb.EnsureUser(loginName);
      SPUser user = web.EnsureUser(loginName);
      string name = LocalizedValue(definition.Attributes, "Name");
      string email = LocalizedValue(definition.Attributes, "Email");
      string notes = LocalizedValue(definition.Attributes, "Notes");

      if (!string.IsNullOrEmpty(name))
        user.Name = name;
      if (!string.IsNullOrEmpty(email))
        user.Email = email;
      if (!string.IsNullOrEmpty(notes))
        user.Notes = notes;
      user.Update();
      return user;
    }

    /// <summary>
    /// BreakInheritance of "false" (any case) or "0" only resets inheritance, and any
    /// RoleDefinition or Remove children are then ignored. Any other value, or no attribute, makes
    /// the web's definitions unique if needed and then adds, updates and removes definitions.
    /// </summary>
    private static void ApplyRoleDefinitions(SPWeb web, XmlNode definition)
    {
      if (definition.Attributes["BreakInheritance"] != null && (definition.Attributes["BreakInheritance"].Value.ToLower() == "false" || definition.Attributes["BreakInheritance"].Value == "0"))
      {
        if (web.HasUniqueRoleDefinitions)
          web.ResetRoleInheritance();
      }
      else
      {
        if (!web.HasUniqueRoleDefinitions)
        {
          // Both copy flags are true only for "true" or "1", compared case-insensitively, and
          // false when the attribute is absent. They matter only at the moment inheritance is
          // broken.
          bool copyParentRoleDef = (definition.Attributes["CopyParentRoleDefinitions"] != null &&
                                    (definition.Attributes["CopyParentRoleDefinitions"].Value.ToLower() == "true" || definition.Attributes["CopyParentRoleDefinitions"].Value.ToLower() == "1"));
          bool copyParentRoleAssign = (definition.Attributes["CopyParentRoleAssignments"] != null &&
                                       (definition.Attributes["CopyParentRoleAssignments"].Value.ToLower() == "true" || definition.Attributes["CopyParentRoleAssignments"].Value.ToLower() == "1"));

          web.RoleDefinitions.BreakInheritance(copyParentRoleDef, copyParentRoleAssign);
        }
        // A definition with Predefined starts from that built-in role's permissions, name,
        // description and order, and its own attributes override them. Without Predefined it
        // starts from no permissions.
        XmlNodeList definitions = definition.SelectNodes("./p:RoleDefinition", ns);
        SPRoleDefinition roleDefinition;
        if (definitions != null && definitions.Count > 0)
        {
          foreach (XmlNode d in definitions)
          {
            if (d.Attributes["Predefined"] != null)
            {
              roleDefinition = GetPredefinedRoleDefinition(web, d);
              roleDefinition = CreateRoleDefinition(d, roleDefinition);
            }
            else
            {
              roleDefinition = CreateRoleDefinition(d);
            }
            // AddRoleDefinition updates a same-named definition or adds a new one, so running the
            // same template again does not create duplicates.
            if (roleDefinition != null)
              AddRoleDefinition(web, roleDefinition);
          }
        }
        // Removals run after additions, so a definition both defined and removed in one template
        // ends up removed.
        XmlNodeList definitionsToRemove = definition.SelectNodes("./p:Remove", ns);
        if (definitionsToRemove == null || definitionsToRemove.Count == 0)
          return;
        foreach (XmlNode d in definitionsToRemove)
        {
          if (d.Attributes["Predefined"] != null)
          {
            roleDefinition = GetPredefinedRoleDefinition(web, d);
            // The id comes from the definition on the PredefinedBase web, but it is deleted from
            // this web's collection by that id.
            web.RoleDefinitions.DeleteById(roleDefinition.Id);
          }
          else
          {
            string name = LocalizedValue(d.Attributes, "Name");
            web.RoleDefinitions.Delete(name);
          }
        }
      }
    }

    /// <summary>
    /// Returns null only when there is no Predefined attribute. PredefinedBase defaults to
    /// "CurrentWeb" and picks the web whose definitions are searched.
    /// </summary>
    private static SPRoleDefinition GetPredefinedRoleDefinition(SPWeb web, XmlNode definition)
    {
      if (definition.Attributes["Predefined"]==null) return null;
      string roledefinition = (definition.Attributes["Predefined"].Value);
      string baseWeb = (definition.Attributes["PredefinedBase"]) == null ?
        "CurrentWeb" : (definition.Attributes["PredefinedBase"].Value);
      SPWeb baseweb = GetPredefinedBaseWeb(web, baseWeb);

      try
      {
        int id ;
        // Names are matched case-sensitively against a fixed table of ids. Any other name yields
        // 0, and that id is then looked up like the rest.
        switch (roledefinition)
        {
          case "Full Control":
            id = 1073741829;
            break;
          case "Design":
            id = 1073741828;
            break;
          case "Manage Hierarchy":
            id = 1073741925;
            break;
          case "Approve":
            id = 1073741924;
            break;
          case "Contribute":
            id = 1073741827;
            break;
          case "Read":
            id = 1073741826;
            break;
          case "Restricted Read":
            id = 1073741926;
            break;
          case "View Only":
            id = 1073741927;
            break;
          default:
            id = 0;
            break;
        }
        return baseweb.RoleDefinitions.GetById(id);
      }
      catch
      {
        // Any failure of the lookup is replaced by this message naming the requested role and the
        // base keyword.
        throw new Exception(string.Format(
                              "Could not find role definition {0} in {1}",
                              roledefinition, baseWeb));
      }
    }

    /// <summary>
    /// Upsert by name. If a definition with that name exists, its permissions, description and
    /// order are overwritten from the given object. Otherwise, or when the lookup or update throws,
    /// the given definition is added.
    /// </summary>
    private static void AddRoleDefinition(SPWeb web, SPRoleDefinition roledefinition)
    {
      if (web == null)
        throw new NullReferenceException("Web is null");

      if (roledefinition == null)
        throw new NullReferenceException("Roledefinition is null");
      try
      {
        SPRoleDefinition rd = web.RoleDefinitions[roledefinition.Name];
        if (rd != null)
        {
          rd.BasePermissions = roledefinition.BasePermissions;
          rd.Description = roledefinition.Description;
          rd.Order = roledefinition.Order;
          rd.Update();
        }
        else
          web.RoleDefinitions.Add(roledefinition);
      }
      catch (Exception ex)
      {
        web.RoleDefinitions.Add(roledefinition);
      }
    }
    
    /// <summary>
    /// Builds a detached definition from a permission mask. Each attribute whose name parses,
    /// case-insensitively, as an SPBasePermissions member and whose value converts to a boolean
    /// adjusts that member's bits; all other attributes fail inside the try and are skipped.
    /// </summary>
    private static SPRoleDefinition CreateRoleDefinition(XmlNode definition, SPBasePermissions basePermissions)
    {
      string name = LocalizedValue(definition.Attributes, "Name");
      // SPBasePermissions is a 64-bit flags enum, so the mask is handled as a UInt64 for the bit
      // operations below.
      UInt64 basePermissionsValue = Convert.ToUInt64(basePermissions);
      foreach (XmlAttribute attribute in definition.Attributes)
      {
        if (!string.IsNullOrEmpty(attribute.Value))
        {
          try
          {
            // Convert.ToBoolean accepts "true" and "false" in any case but not "1", so a value of
            // "1" is skipped like a non-permission attribute.
            bool set = Convert.ToBoolean(attribute.Value);
            UInt64 permission = Convert.ToUInt64(Enum.Parse(typeof(SPBasePermissions), attribute.Name, true));
            // The XOR is applied only when the single flag's current state differs from the
            // requested one, so it acts as set or clear. Example: a mask without ViewListItems
            // plus ViewListItems="true" sets that bit; ViewListItems="false" on the same mask
            // changes nothing.
            if ((set && (basePermissionsValue & permission) == 0) ||
                (!set && (basePermissionsValue & permission) > 0))
              basePermissionsValue = (basePermissionsValue ^ permission);
          }
          catch (Exception ex)
          {
            //skip to next attribute
          }
        }
      }
      // The definition is not attached to any web; AddRoleDefinition stores it. Name is empty when
      // the attribute is missing.
      SPRoleDefinition roleDefinition = new SPRoleDefinition();
      roleDefinition.Name = name;
      roleDefinition.BasePermissions = (SPBasePermissions)basePermissionsValue;
      string description = LocalizedValue(definition.Attributes, "Description");
      if (!string.IsNullOrEmpty(description))
        roleDefinition.Description = description;
      // Order must be an integer string; other text throws FormatException.
      if (definition.Attributes["Order"] != null)
        roleDefinition.Order = Convert.ToInt32(definition.Attributes["Order"].Value);
      return roleDefinition;
    }
    /// <summary>
    /// Missing Name, Description and Order attributes are copied from the base definition onto the
    /// XML node itself, so the shared permission-parsing overload reads them like authored values.
    /// The node belongs to the reparsed document, so the caller's XmlDocument is not changed.
    /// </summary>
    private static SPRoleDefinition CreateRoleDefinition(XmlNode definition, SPRoleDefinition basedefinition)
    {
      XmlAttribute attribute;
      if (definition.Attributes["Name"] == null)
      {

        attribute = definition.OwnerDocument.CreateAttribute("Name");
        attribute.Value = basedefinition.Name;
        definition.Attributes.Append(attribute);
      }
      if (definition.Attributes["Description"] == null)
      {
        attribute = definition.OwnerDocument.CreateAttribute("Description");
        attribute.Value = basedefinition.Description;
        definition.Attributes.Append(attribute);
      }
      if (definition.Attributes["Order"] == null)
      {
        attribute = definition.OwnerDocument.CreateAttribute("Order");
        attribute.Value = basedefinition.Order.ToString();
        definition.Attributes.Append(attribute);
      }
      // The base definition's permissions become the starting mask, which the node's permission
      // attributes then adjust.
      return CreateRoleDefinition(definition, basedefinition.BasePermissions);
    }
    /// <summary>
    /// Starts from an empty mask, so only permissions set to true in the attributes end up granted.
    /// </summary>
    private static SPRoleDefinition CreateRoleDefinition(XmlNode definition)
    {
      return CreateRoleDefinition(definition, (SPBasePermissions) 0);
    }
    /// <summary>
    /// Shared by webs, lists and items. BreakInheritance of "false" (any case) or "0" only resets
    /// inheritance. Otherwise the object is made unique if needed, and then the listed assignments
    /// are added before the listed removals are applied.
    /// </summary>
    private static void ApplyRoleAssignments(SPWeb web, ISecurableObject securable, XmlNode definition)
    {
      if (definition.Attributes["BreakInheritance"] != null && (definition.Attributes["BreakInheritance"].Value.ToLower() == "false" || definition.Attributes["BreakInheritance"].Value == "0"))
      {
        if (securable.HasUniqueRoleAssignments)
          securable.ResetRoleInheritance();
      }
      else
      {
        bool copyParentRoleAssign;
        if (!securable.HasUniqueRoleAssignments)
        {
          // True only for "true" or "1", compared case-insensitively. Without this flag, the
          // copied assignments are cleared just below.
          copyParentRoleAssign = (definition.Attributes["CopyParentRoleAssignments"] != null && (definition.Attributes["CopyParentRoleAssignments"].Value.ToLower() == "true" || definition.Attributes["CopyParentRoleAssignments"].Value.ToLower() == "1"));

          securable.BreakRoleInheritance(copyParentRoleAssign);

          // Only an object whose inheritance was broken in this call is emptied; an object that
          // already had unique assignments keeps them.
          if(!copyParentRoleAssign)
          {
            // Removing index 0 until the count reaches zero avoids iterating a collection while it
            // shrinks.
            while(securable.RoleAssignments.Count>0)
            {
              securable.RoleAssignments.Remove(0);
            }
          }
        }
        XmlNodeList assignments = definition.SelectNodes("./p:RoleAssignment", ns);
        if (assignments != null && assignments.Count > 0)
        {
          foreach (XmlNode roleassignment in assignments)
          {
            AddRoleAssignment(roleassignment, web, securable);
          }
        }
        assignments = definition.SelectNodes("./p:Remove", ns);
        if (assignments != null && assignments.Count > 0)
        {
          foreach (XmlNode roleassignment in assignments)
          {
            RemoveRoleAssignment(roleassignment, web, securable);
          }
        }
      }
    }

    /// <summary>
    /// Removes assignments from the securable. Predefined mode removes the web's associated groups
    /// or one named principal of the PredefinedBase; Member mode removes a named principal, every
    /// principal of a type ("*"), or every principal assigned on the base ("SecurablePrincipals").
    /// </summary>
    private static void RemoveRoleAssignment(XmlNode assignmentNode, SPWeb web, ISecurableObject securable)
    {
      ISecurableObject baseObject = null;

      SPWeb baseWeb = null;

      if (assignmentNode.Attributes["PredefinedBase"] != null)
      {
        GetPredefinedSecurable(web, securable, assignmentNode.Attributes["PredefinedBase"].Value, out baseWeb,
                               out baseObject);
      }
      // In Predefined mode the Type attribute is read unconditionally, so it must be present.
      // PredefinedBase must be a recognised keyword, or both base outputs stay null and the
      // exception below is thrown.
      if (assignmentNode.Attributes["Predefined"] != null)
      {
        if (baseObject == null && baseWeb == null)
          throw new Exception("You must specify a predefined base to use the Predefined property");

        List<SPPrincipal> principals = new List<SPPrincipal>();
        string member = assignmentNode.Attributes["Predefined"].Value;
        string principalType = assignmentNode.Attributes["Type"].Value;
        // Principals are collected only when the base resolved to a securable. For example, a
        // "ParentSecurable" base on an object that is not an item, list or web leaves no
        // principals, and the method returns.
        if (baseObject != null)
        {
          {
            SPRoleAssignmentCollection roleassignments = baseObject.RoleAssignments;
            if (roleassignments!=null)
            {
              switch (member)
              {
                case "Associated Owner":
                  principals.Add(baseWeb.AssociatedOwnerGroup);
                  break;
                case "Associated Member":
                  principals.Add(baseWeb.AssociatedMemberGroup);
                  break;
                case "Associated Visitor":
                  principals.Add(baseWeb.AssociatedVisitorGroup);
                  break;
                case "Associated Groups":
                  foreach (SPGroup group in baseWeb.AssociatedGroups)
                  {
                    principals.Add(group);
                  }
                  break;
                default:
                  principals.Add(FindPrincipal(baseWeb, member, principalType));
                  break;
              }
            }
          }

        }
        if (principals.Count == 0) return;
        for (int i = 0; i < principals.Count; i++)
        {
          SPPrincipal principal = principals[i];
          if (principal == null)
          {
            break;
          }
          try
          {
            // Failures for individual principals are ignored, so removing a principal that has no
            // assignment does not stop the run.
            securable.RoleAssignments.Remove(principal);
          }
          catch
          {
          }
        }
      }
      else
      {
        // Without PredefinedBase, "*" and named members are resolved against the current web;
        // "SecurablePrincipals" then returns without doing anything, because there is no base
        // securable.
        if (baseWeb == null) baseWeb = web;
        string member = LocalizedValue(assignmentNode.Attributes, "Member");
        if (!string.IsNullOrEmpty(member))
        {
          string groupType = assignmentNode.Attributes["Type"].Value;
          switch (member)
          {
            // Type selects which collections of the base web are cleared; Type "*" clears site
            // groups, web groups and users.
            case "*":
              if (groupType == "SiteGroup" || groupType == "*")
              {
                foreach (SPGroup group in baseWeb.SiteGroups)
                  securable.RoleAssignments.Remove(group);
              }
              if (groupType == "Group" || groupType == "*")
              {
                foreach (SPGroup group in baseWeb.Groups)
                  securable.RoleAssignments.Remove(group);
              }
              if (groupType == "User" || groupType == "*")
              {
                foreach (SPUser user in baseWeb.Users)
                  securable.RoleAssignments.Remove(user);
              }
              return;
            // Group and SiteGroup are treated the same here: every group assigned on the base is
            // removed, along with users when Type is "User" or "*".
            case "SecurablePrincipals":
              if (baseObject == null)
                return;
              SPRoleAssignmentCollection roleassignments = baseObject.RoleAssignments;
              foreach (SPRoleAssignment roleassignment in roleassignments)
              {
                if (roleassignment.Member is SPGroup && (groupType == "Group" || groupType == "SiteGroup" || groupType == "*"))
                  securable.RoleAssignments.Remove(roleassignment.Member);
                if (roleassignment.Member is SPUser && (groupType == "User" || groupType == "*"))
                  securable.RoleAssignments.Remove(roleassignment.Member);
              }
              return;
          }
          // An unrecognised Type makes FindPrincipal return null, and the removal is then skipped
          // without an error.
          SPPrincipal principal = FindPrincipal(baseWeb, member, groupType);
          if (principal == null)
            return;
          securable.RoleAssignments.Remove(principal);
        }
      }
    }

    /// <summary>
    /// Adds or updates assignments on the securable. Predefined mode copies assignments that exist
    /// on the PredefinedBase securable; Member mode applies the node's bindings to principals found
    /// on the base web, defaulting to the current web.
    /// </summary>
    private static void AddRoleAssignment(XmlNode assignmentNode, SPWeb web, ISecurableObject securable)
    {
      SPPrincipal principal;

      ISecurableObject baseObject = null;

      SPWeb baseWeb = null;

      if (assignmentNode.Attributes["PredefinedBase"] != null)
      {
        GetPredefinedSecurable(web, securable, assignmentNode.Attributes["PredefinedBase"].Value, out baseWeb,
                               out baseObject);
      }
      if(assignmentNode.Attributes["Predefined"] != null)
      {
        if (baseObject == null && baseWeb == null)
          throw new Exception("You must specify a predefined base to use the Predefined property");

        List<SPRoleAssignment> sourceAssignments = new List<SPRoleAssignment>();
        string member = assignmentNode.Attributes["Predefined"].Value;
        string principalType = assignmentNode.Attributes["Type"].Value;
        // Associated entries take the assignment that the base securable holds for the base web's
        // associated group or groups. The default case finds the named principal by Type, and a
        // lookup failure is rethrown with the member, type and base in the message.
        if(baseObject!=null)
        {
          {
            SPRoleAssignmentCollection roleassignments = baseObject.RoleAssignments;
            if(roleassignments!=null)
            {
	            switch(member)
	            {
	            	case "Associated Owner":
	            		sourceAssignments.Add(roleassignments.GetAssignmentByPrincipal(baseWeb.AssociatedOwnerGroup));
	            		break;
	            		case "Associated Member":
	            		sourceAssignments.Add(roleassignments.GetAssignmentByPrincipal(baseWeb.AssociatedMemberGroup));
	            		break;
	            		case "Associated Visitor":
	            		sourceAssignments.Add(roleassignments.GetAssignmentByPrincipal(baseWeb.AssociatedVisitorGroup));
	            		break;
	            		case "Associated Groups":
	            			foreach (SPGroup group in baseWeb.AssociatedGroups)
          					{
          						sourceAssignments.Add(roleassignments.GetAssignmentByPrincipal(group));
          					}
          					break;
	            	default:
	            		// An unrecognised Type yields a null principal, so no source assignment is
	            		// taken for that member.
	            		principal = FindPrincipal(baseWeb, member, principalType);
			            if(principal!=null)
			            {
			              try
			              {
			                sourceAssignments.Add(baseObject.RoleAssignments.GetAssignmentByPrincipal(principal));
			              }
			              catch
			              {
			                throw new Exception(string.Format(
			                                      "Could not find member {0} as a {1} in securable {2}", member,
			                                      principalType, assignmentNode.Attributes["PredefinedBase"].Value));
			              }
			            }
	            		break;
	            }
            }
          }

        }
        if (sourceAssignments.Count == 0)
        {
          return;
        }
        XmlNode roleDefinitionBindingNode = assignmentNode.SelectSingleNode("./p:RoleDefinitionBindings", ns);
        // A RoleDefinitionBindings element is required in this mode. Merge goes through
        // Boolean.Parse, which accepts "true" or "false" in any case but throws for "1".
        bool merge = (roleDefinitionBindingNode.Attributes["Merge"] != null ? Boolean.Parse(roleDefinitionBindingNode.Attributes["Merge"].Value) : false);
        XmlNodeList roleDefinitionBindings = assignmentNode.SelectNodes("./p:RoleDefinitionBindings/p:RoleDefinition", ns);
        for (int i = 0; i < sourceAssignments.Count; i++)
        {
          if(sourceAssignments[i]==null)
          {
            continue;
          }
          SPRoleAssignment assignment = sourceAssignments[i];
          SPRoleDefinitionBindingCollection bindings = new SPRoleDefinitionBindingCollection();
          // With no RoleDefinition children, the source assignment's bindings are copied by name.
          // A definition missing on this web is first added through AddRoleDefinition and then
          // read back.
          if (roleDefinitionBindings == null || roleDefinitionBindings.Count == 0)
          {
            foreach (SPRoleDefinition roleDefinitionBinding in assignment.RoleDefinitionBindings)
            {
              SPRoleDefinition rd;
              try
              {
                rd = web.RoleDefinitions[roleDefinitionBinding.Name];
                bindings.Add(rd);
              }
              catch (Exception ex)
              {
                AddRoleDefinition(web, roleDefinitionBinding);
                rd = web.RoleDefinitions[roleDefinitionBinding.Name];
                bindings.Add(rd);
              }
            }
          }
          else if (roleDefinitionBindings.Count > 0)
          {
            // Explicit bindings replace the copied ones. Each is either a Predefined role from the
            // PredefinedBase web or a definition of this web found by localized Name.
            foreach (XmlNode roleDefinitionBinding in roleDefinitionBindings)
            {
              SPRoleDefinition roleDefinition = roleDefinitionBinding.Attributes["Predefined"] != null
                                              ? GetPredefinedRoleDefinition(web, roleDefinitionBinding)
                                              : web.RoleDefinitions[
                                                  LocalizedValue(roleDefinitionBinding.Attributes,
                                                                 "Name")];
              bindings.Add(roleDefinition);
            }
          }
          // When the source assignment belongs to the target object, it is edited in place and
          // cleared first unless Merge is true. Otherwise a new, empty assignment for the same
          // member is built, so Merge has no effect there.
          if (assignment.Parent == securable)
          {
            if (!merge)
              assignment.RoleDefinitionBindings.RemoveAll();
          }
          else
          {
            assignment = new SPRoleAssignment(assignment.Member);
          }
          if (bindings.Count > 0)
            assignment.ImportRoleDefinitionBindings(bindings);
          // Each Remove entry drops at most one binding, the first whose Name equals the localized
          // Name exactly; the scan stops at that match.
          XmlNodeList roleDefinitionsToRemove =
            assignmentNode.SelectNodes("./p:RoleDefinitionBindings/p:Remove", ns);
          if (roleDefinitionsToRemove != null && roleDefinitionsToRemove.Count > 0)
          {
            foreach (XmlNode roleDefinitionToRemove in roleDefinitionsToRemove)
            {
              string name = LocalizedValue(roleDefinitionToRemove.Attributes, "Name");
              SPRoleDefinitionBindingCollection bindingsToRemove = assignment.RoleDefinitionBindings;
              foreach (SPRoleDefinition d in bindingsToRemove)
              {
                if (d.Name == name)
                {
                  assignment.RoleDefinitionBindings.Remove(d);
                  break;
                }
              }
            }
          }
          // Only a new assignment that still has bindings after the removals is added; an
          // assignment with nothing left is not added. One edited in place is updated.
          if(assignment.Parent!=securable && assignment.RoleDefinitionBindings.Count>0)
            securable.RoleAssignments.Add(assignment);
          else if (assignment.Parent == securable)
            assignment.Update();
        }
      }
      else
      {
        // Member is localized, and Type is required whenever Member is non-empty. An empty Member
        // makes the whole node a no-op.
        if (baseWeb == null) baseWeb = web;
        string member = LocalizedValue(assignmentNode.Attributes, "Member");
        if (!string.IsNullOrEmpty(member))
        {
          string principalType = assignmentNode.Attributes["Type"].Value;
          switch (member)
          {
            // "*" applies the same bindings to every principal of the selected collections of the
            // base web.
            case "*":
              if (principalType == "SiteGroup" || principalType == "*")
              {
                foreach (SPGroup group in baseWeb.SiteGroups)
                  ProcessRoleAssignment(web, securable, assignmentNode, group);
              }
              if (principalType == "Group" || principalType == "*")
              {
                foreach (SPGroup group in baseWeb.Groups)
                  ProcessRoleAssignment(web, securable, assignmentNode, group);
              }
              if (principalType == "User" || principalType == "*")
              {
                foreach (SPUser user in baseWeb.Users)
                  ProcessRoleAssignment(web, securable, assignmentNode, user);
              }
              return;
            // Copies principals that have assignments on the base securable. With Type "Group", a
            // group is used only if the base web's Groups lookup for it succeeds, so the lookup
            // serves as a membership test. "SiteGroup" or "*" accept any group, and "User" or "*"
            // accept users.
            case "SecurablePrincipals":
              if (baseObject == null)
                return;
              SPRoleAssignmentCollection roleassignments = baseObject.RoleAssignments;
              foreach (SPRoleAssignment roleassignment in roleassignments)
              {
                if (roleassignment.Member is SPGroup)
                {
                  if (principalType == "Group")
                  {
                    try
                    {
                      SPGroup group = baseWeb.Groups[roleassignment.Member.Name];
                      ProcessRoleAssignment(web, securable, assignmentNode, roleassignment.Member);
                    }
                    catch
                    {
                      continue;
                    }
                  }
                  else if (principalType == "SiteGroup" || principalType == "*")
                  {
                    ProcessRoleAssignment(web, securable, assignmentNode, roleassignment.Member);
                  }
                }
                if (roleassignment.Member is SPUser && (principalType == "User" || principalType == "*"))
                  ProcessRoleAssignment(web, securable, assignmentNode, roleassignment.Member);
              }
              return;
          }
          // Unlike removal, a principal that cannot be found here raises an error, and so does an
          // unrecognised Type, for which FindPrincipal returns null.
          principal = FindPrincipal(baseWeb, member, principalType);
          if(principal==null)
            throw new Exception(string.Format(
                                  "Could not find member {0} as a {1}", member,
                                  principalType));
          ProcessRoleAssignment(web, securable, assignmentNode, principal);
        }
      }
    }

    /// <summary>
    /// Reuses the principal's existing assignment on the securable, or starts a new one when the
    /// lookup throws. The node's bindings are then applied, followed by its Remove entries, and the
    /// assignment is saved.
    /// </summary>
    private static void ProcessRoleAssignment(SPWeb web, ISecurableObject securable, XmlNode assignmentNode, SPPrincipal principal)
    {
      SPRoleAssignment assignment;
      try
      {
        assignment = securable.RoleAssignments.GetAssignmentByPrincipal(principal);
      }
      catch
      {
        assignment = new SPRoleAssignment(principal);
      }
      XmlNode roleDefinitionBindingNode = assignmentNode.SelectSingleNode("./p:RoleDefinitionBindings", ns);
      // The RoleDefinitionBindings element must exist, or reading its attributes throws. Merge
      // parsing follows the same rules as in AddRoleAssignment.
      bool merge = (roleDefinitionBindingNode.Attributes["Merge"] != null ? Boolean.Parse(roleDefinitionBindingNode.Attributes["Merge"].Value) : false);
      XmlNodeList roleDefinitionBindings = assignmentNode.SelectNodes("./p:RoleDefinitionBindings/p:RoleDefinition", ns);
      SPRoleDefinition roleDefinition;
      // Existing bindings are cleared only when at least one RoleDefinition child is given and
      // Merge is not true. A node with only Remove entries keeps every other binding, whatever
      // Merge says.
      if (roleDefinitionBindings != null && roleDefinitionBindings.Count > 0)
      {
        if (!merge)
          assignment.RoleDefinitionBindings.RemoveAll();
        foreach (XmlNode roleDefinitionBinding in roleDefinitionBindings)
        {
          if (roleDefinitionBinding.Attributes["Predefined"] != null)
          {
            // A Predefined binding is looked up on the web named by its PredefinedBase attribute,
            // which defaults to the current web.
            roleDefinition = GetPredefinedRoleDefinition(web, roleDefinitionBinding);
          }
          else
          {
            try
            {
              roleDefinition =
                web.RoleDefinitions[LocalizedValue(roleDefinitionBinding.Attributes, "Name")];
            }
            catch
            {
              throw new Exception(string.Format("Could not find Role Definition {0}",
                                                LocalizedValue(roleDefinitionBinding.Attributes, "Name")));
            }
          }
          // The Contains check keeps a role from being bound twice when Merge keeps the existing
          // bindings.
          if (!assignment.RoleDefinitionBindings.Contains(roleDefinition))
            assignment.RoleDefinitionBindings.Add(roleDefinition);
        }
      }
      XmlNodeList roleDefinitionsToRemove =
        assignmentNode.SelectNodes("./p:RoleDefinitionBindings/p:Remove", ns);
      if (roleDefinitionsToRemove != null && roleDefinitionsToRemove.Count > 0)
      {
        foreach (XmlNode roleDefinitionToRemove in roleDefinitionsToRemove)
        {
          string name = LocalizedValue(roleDefinitionToRemove.Attributes, "Name");
          SPRoleDefinitionBindingCollection bindingsToRemove = assignment.RoleDefinitionBindings;
          foreach (SPRoleDefinition d in bindingsToRemove)
          {
            if (d.Name == name)
            {
              assignment.RoleDefinitionBindings.Remove(d);
              break;
            }
          }
        }
      }
      // A new assignment is added only if it ends up with at least one binding; every other
      // assignment goes through Update.
      if(assignment.Parent!=securable && assignment.RoleDefinitionBindings.Count>0)
        securable.RoleAssignments.Add(assignment);
      else
        assignment.Update();
    }

    /// <summary>
    /// Type "User" ensures the login on the web, so the user is created there if needed. "Group"
    /// and "SiteGroup" look up existing groups by name. Any other type returns null, and a lookup
    /// failure becomes an exception naming the member and the type.
    /// </summary>
    private static SPPrincipal FindPrincipal(SPWeb web, string memberName, string memberType)
    {
      SPPrincipal principal=null;
      try
      {
        switch (memberType)
        {
          case "User":
            principal = web.EnsureUser(memberName);
            break;
          case "Group":
            principal = web.Groups[memberName];
            break;
          case "SiteGroup":
            principal = web.SiteGroups[memberName];
            break;
        }
      }
      catch
      {
        throw new Exception(string.Format(
                              "Could not find member {0} as a {1}", memberName,
                              memberType));
      }
      return principal;
    }

    /// <summary>
    /// Maps a base keyword to a web. "CurrentWeb", "ParentWeb" and "SiteCollection" are recognised,
    /// and any other value falls back to the site collection's root web.
    /// </summary>
    private static SPWeb GetPredefinedBaseWeb(SPWeb web, string predefinedBase)
    {
      switch (predefinedBase)
      {
        case "CurrentWeb":
          return web;
          case"ParentWeb":
          return web.ParentWeb;
          case "SiteCollection":
          return web.Site.RootWeb;
      }
      return web.Site.RootWeb;
    }

    /// <summary>
    /// Resolves a base keyword to a web and a securable, and leaves both null for an unknown
    /// keyword. "ParentSecurable" walks one level up: an item maps to its list, a list to the
    /// current web, and a web to its parent web.
    /// </summary>
    private static void GetPredefinedSecurable(SPWeb web, ISecurableObject securable, string predefinedBase,out SPWeb baseWeb, out ISecurableObject baseSecurable)
    {
      baseSecurable = null;
      baseWeb = null;
      switch (predefinedBase)
      {
        case "CurrentSecurable":
          baseSecurable = securable;
          baseWeb = web;
          break;
        case "ParentSecurable":
          baseWeb = web;
          if (securable is SPListItem)
            baseSecurable = (securable as SPListItem).ParentList;
          else if (securable is SPList)
            baseSecurable = web;
          else if(securable is SPWeb)
          {
            baseWeb = web.ParentWeb;
            baseSecurable = web.ParentWeb;
          }
          break;
        case "CurrentWeb":
          baseSecurable = web;
          baseWeb = web;
          break;
        case "ParentWeb":
          baseSecurable = web.ParentWeb;
          baseWeb = web.ParentWeb;
          break;
        case "SiteCollection":
          baseSecurable = web.Site.RootWeb;
          baseWeb = web.Site.RootWeb;
          break;
      }
    }
    /// <summary>
    /// A missing attribute gives an empty string, so callers' IsNullOrEmpty checks treat missing
    /// and empty attributes the same way.
    /// </summary>
    private static string LocalizedValue(XmlAttributeCollection attributes, string key)
    {
      return LocalizedValue(attributes, key, LCID);

    }
    private static string LocalizedValue(XmlAttributeCollection attributes, string key, uint lcid)
    {
      if (attributes[key] == null)
        return string.Empty;
      return GetLocalizedString(lcid, attributes[key].Value);
    }
    /// <summary>
    /// Public helper that resolves a value in the given web's language rather than the thread's
    /// stored LCID.
    /// </summary>
    public static string GetLocalizedString(SPWeb web, string key)
    {
      return GetLocalizedString(web.Language , key);
    }
    public static string GetLocalizedString(uint lcid, string key)
    {
      // The "$Resources:" prefix is matched case-insensitively. Any other value, including an
      // empty one, is returned unchanged.
      if (!string.IsNullOrEmpty(key) && key.ToLower().StartsWith("$resources:"))
      {
        try
        {
          // Splits on ':' and ','. For "$Resources:Res,Key", keys are "$Resources", "Res" and
          // "Key"; the second part is passed as the resource file name with the full string as the
          // source.
          string[] keys = key.Split(":,".ToCharArray());
          string resKey = keys[1];
          return SPUtility.GetLocalizedString(key, resKey, lcid);
        }
        catch
        {
          // Any failure of the resource lookup returns the original "$Resources:" text instead of
          // throwing.
          return key;
        }
      }
      else
        return key;
    }
  }
}
