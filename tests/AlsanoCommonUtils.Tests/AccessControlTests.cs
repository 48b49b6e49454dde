/*
 * Checks RoleBasedAccessControl against one fixed set of five permissions and four roles. The
 * tests cover nested role expansion, exclusions, wildcard grants, user-type filters, prefix
 * lookups, role deletion and a second Init, plus the text form of AuditLogInfo. Each test builds
 * its own instance, so no state carries from one to the next.
 */
using Alsano.CommonUtils.AccessControl;
using Alsano.CommonUtils.BaseEntities;
using static Alsano.CommonUtils.AccessControl.RoleBasedAccessControl;

namespace Alsano.CommonUtils.Tests;

public class AccessControlTests
{
    private static RoleBasedAccessControl NewAccessControl()
    {
        var access = new RoleBasedAccessControl();
        // editor and manager name each other as child roles, so resolving either must stop on the
        // cycle. customer's UserType differs from that of orders.read, and the last argument names
        // users.delete.
        access.Init(new[]
            {
                new Permission { Id = "orders.read", UserType = "admin" },
                new Permission { Id = "orders.write", UserType = "admin" },
                new Permission { Id = "users.read", UserType = "COMMON" },
                new Permission { Id = "users.delete", UserType = "Admin" },
                new Permission { Id = "reports.view", UserType = "customer" },
            },
            new List<Role>
            {
                new() { Id = "viewer", Permissions = new() { "orders.read", "users.read" } },
                new() { Id = "editor", Roles = new() { "viewer", "manager" }, Permissions = new() { "orders.*" }, PermissionsToExclude = new() { "users.read" } },
                new() { Id = "manager", Roles = new() { "editor" }, Permissions = new() { "users.delete" } },
                new() { Id = "customer", Permissions = new() { "reports.view", "orders.read" }, UserType = "customer" },
            },
            new List<string> { "customer" }, new HashSet<string> { "users.delete" });
        return access;
    }

    [Fact]
    public void ResolvesNestedRolesExclusionsAndSuperAdmin()
    {
        var access = NewAccessControl();

        // editor gets orders.read and orders.write from orders.* and users.delete through manager.
        // It loses users.read, which viewer grants but editor excludes.
        Assert.Equal(new[] { "orders.read", "orders.write", "users.delete" }, access.GetPermissionsPerRole("editor").Order());
        Assert.Equal(new[] { "orders.read", "orders.write", "users.delete" }, access.GetPermissionsPerRole("manager").Order());
        // orders.read is dropped from customer because its UserType is admin, leaving only the
        // customer-typed reports.view.
        Assert.Equal(new[] { "reports.view" }, access.GetPermissionsPerRole("customer"));
        // The super-admin role gets every permission except reports.view, the only one typed
        // customer.
        Assert.Equal(new[] { "orders.read", "orders.write", "users.delete", "users.read" }, access.GetPermissionsPerRole(SuperAdminRoleName).Order());
        Assert.Null(access.GetPermissionsPerRole("nobody"));
        // Expansion follows child roles through the editor-manager cycle down to viewer and skips
        // the null entry.
        Assert.Equal(new[] { "editor", "manager", "viewer" }, access.ExtractAllRoles(new RolesAssignment { Roles = new() { "editor", null } }).Order());
    }

    [Fact]
    public void ExtractAllPermissionsAppliesGrantsExclusionsAndFilters()
    {
        var access = NewAccessControl();
        var assignment = new RolesAssignment { Roles = new() { "editor" }, Permissions = new() { "reports.*", "custom" }, PermissionsToExclude = new() { "orders.w*" } };

        // orders.w* removes orders.write and reports.* expands to reports.view. custom, which no
        // permission defines, is kept as given.
        Assert.Equal(new[] { "custom", "orders.read", "reports.view", "users.delete" }, access.ExtractAllPermissions(assignment, false).Order());
        // Filtering by "ADMIN" matches the admin and Admin types regardless of case. It drops
        // custom and the customer-typed reports.view.
        Assert.Equal(new[] { "orders.read", "users.delete" }, access.ExtractAllPermissions(assignment, false, "ADMIN").Order());
        // Passing true leaves out users.delete, the one name in the set given last to Init.
        Assert.Equal(new[] { "custom", "orders.read", "reports.view" }, access.ExtractAllPermissions(assignment, true).Order());
        Assert.Empty(access.ExtractAllPermissions(null, false));
    }

    [Fact]
    public void LooksUpPermissionsByPrefixAndDeletesRoles()
    {
        var access = NewAccessControl();
        var viewer = access.GetAllRoles().Single(role => role.Id == "viewer");

        // A star pattern finds orders.read and orders.write, while a name without a star matches
        // nothing here.
        Assert.Equal(2, access.GetPermissionsByPrefix("orders.*").Count());
        Assert.Empty(access.GetPermissionsByPrefix("orders.read"));
        // Star patterns are expanded, and names without a star come back unchanged even when no
        // such permission exists.
        Assert.Equal(new[] { "nothing.here", "users.delete", "users.read" }, access.GetPermissionNamesIncludeByPrefix(new[] { "users.*", "nothing.here" }).Order());
        Assert.Equal(5, RoleBasedAccessControl.GetPermissionNamesIncludeByPrefix(access.GetAllPermissions().ToList(), new[] { "*" }).Count);
        Assert.Equal("customer", access.GetPermission("reports.view").UserType);
        Assert.Null(access.GetPermission("missing"));

        Assert.True(access.DeleteRole("viewer"));
        Assert.False(access.DeleteRole("viewer"));
        // Deleting viewer also removes it from editor's child roles.
        Assert.Equal(new[] { "manager" }, access.GetAllRoles().Single(role => role.Id == "editor").Roles);
        Assert.Equal(3, access.GetAllRoles().Count());
        Assert.Null(viewer.Roles);
    }

    [Fact]
    public void InitAgainDropsRolesNoLongerGiven()
    {
        var access = new RoleBasedAccessControl();
        var permissions = new[] { new Permission { Id = "orders.read" }, new Permission { Id = "orders.delete" } };
        var clerk = new Role { Id = "clerk", Permissions = new() { "orders.read" } };
        access.Init(permissions, new List<Role> { clerk, new() { Id = "purger", Permissions = new() { "orders.delete" } } });
        access.Init(permissions, new List<Role> { clerk });

        Assert.Null(access.GetPermissionsPerRole("purger"));
        // clerk still resolves after the second Init. purger, which was left out of it, is gone
        // and adds nothing.
        Assert.Equal(new[] { "orders.read" }, access.ExtractAllPermissions(new RolesAssignment { Roles = new() { "clerk", "purger" } }, false));
    }

    [Fact]
    public void AuditLogInfoPrintsItsFieldsWithOrWithoutAUser()
    {
        var info = new AuditLogInfo { EntityName = "Order", RecordId = "7", Action = AuditDbAction.Update_Set };

        // With no AuditUserInfo the user fields print empty, and unset fields such as FieldName
        // print as blank values.
        Assert.Contains("EntityName: Order;\nFieldName: ;\nRecordId: 7;\nAction: Update_Set;\nUserId: ;\nUsername: ;\nBOUser: ;", info.ToString());
        info.AuditUserInfo = new AuditUserInfo { UserId = "u1", Username = "dana", BOUser = true };
        Assert.Contains("UserId: u1;\nUsername: dana;\nBOUser: True;", info.ToString());
    }
}
