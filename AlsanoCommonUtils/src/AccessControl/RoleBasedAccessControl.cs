/*
 * Holds an in-memory catalogue of permissions and roles and works out which permission names a
 * role or a roles assignment grants. Init must run first: it indexes permissions and roles by Id
 * and precomputes each role's effective permission set by walking nested roles, so later lookups
 * read that cache instead of the role graph. A name ending in "*" is expanded to every catalogue
 * permission that starts with the text before it. For an assignment, direct grants and its roles'
 * cached sets are combined, exclusions are subtracted, then the result is narrowed by user type
 * and read-only restrictions.
 */
using Alsano.CommonUtils.BaseEntities;
using NLog;

namespace Alsano.CommonUtils.AccessControl;

public class RoleBasedAccessControl
{
    /// <summary>
    /// Reserved role id whose cached set Init rebuilds from the whole catalogue, replacing any role
    /// cached under the same id.
    /// </summary>
    public const string SuperAdminRoleName = "SuperAdmin";
    
    private Dictionary<string, Permission> _permissionsMap = new Dictionary<string, Permission>();
    private Dictionary<string, Role> _rolesMap = new Dictionary<string, Role>();
    /// <summary>
    /// Cache filled by Init: for each role id, the effective granted names and the exclusion names
    /// gathered from the role and its nested roles.
    /// </summary>
    private Dictionary<string, (HashSet<string> permissions, HashSet<string> permissionsToExclude)> _permissionsPerRole = new Dictionary<string, (HashSet<string> permissions, HashSet<string> permissionsToExclude)>();
    /// <summary>
    /// Names taken away from read-only users; null turns that filter off.
    /// </summary>
    private HashSet<string> _readOnlyRestrictedPermissions = new HashSet<string>();

    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Replaces all state. Nested roles resolve against _rolesMap, so the roles map is built before
    /// the cache. Duplicate Ids in permissions or roles make ToDictionary throw.
    /// </summary>
    public void Init(IEnumerable<Permission> permissions, List<Role> roles, List<string>? excludedUserTypesForSuperAdmin = null, HashSet<string>? readOnlyRestrictedPermissions = null)
    {
        _permissionsMap = permissions.ToDictionary(x => x.Id);
        _readOnlyRestrictedPermissions = readOnlyRestrictedPermissions;
        _rolesMap = roles.ToDictionary(x => x.Id);
        _permissionsPerRole.Clear();
        foreach (Role role in roles)
        {
            _permissionsPerRole[role.Id] = ExtractAllPermissions(role, null);
        }

        // SuperAdmin gets every catalogue permission except those whose UserType is in the
        // excluded list; with a null list the ?. yields null, which is not true, so every
        // permission is kept.
        _permissionsPerRole[SuperAdminRoleName] = (_permissionsMap.Where(x => excludedUserTypesForSuperAdmin?.Contains(x.Value.UserType) != true).Select(x => x.Key).ToHashSet(), new HashSet<string>());
    }

    public IEnumerable<string>? GetPermissionsPerRole(string roleId)
    {
        if (roleId is null)
        {
            return null;
        }

        // For an unknown id the tuple stays default, so null is returned.
        _permissionsPerRole.TryGetValue(roleId, out (HashSet<string> permissions, HashSet<string> permissionsToExclude) permissions);
        
        return permissions.permissions;
    }

    public IEnumerable<Permission> GetAllPermissions()
    {
        return _permissionsMap.Values.ToList();
    }
    
    public IEnumerable<Permission> GetPermissionsByPrefix(string permission)
    {
        // Only wildcards match: "orders.*" returns every permission whose Id starts with
        // "orders.", while a plain name returns an empty list.
        if (!permission.EndsWith("*"))
        {
            return new List<Permission>();
        }

        string permissionPrefix = permission[..^1];
        return _permissionsMap.Values.Where(x => x.Id.StartsWith(permissionPrefix)).ToList();
    }
    
    public static HashSet<string> GetPermissionNamesIncludeByPrefix(List<Permission> allPermissions, IEnumerable<string>? filterByPermissions)
    {
        var ret = new HashSet<string>();
        if (filterByPermissions is null)
        {
            return ret;
        }

        foreach (string permission in filterByPermissions)
        {
            // Plain names pass through unchanged, even when they are absent from allPermissions; a
            // lone "*" has an empty prefix and so matches every permission.
            if (!permission.EndsWith("*"))
            {
                ret.Add(permission);
                continue;
            }

            string permissionPrefix = permission[..^1];
            var include = allPermissions.Where(x => x.Id.StartsWith(permissionPrefix)).Select(x => x.Id).ToList();
            ret.UnionWith(include);
        }

        return ret;
    }

    public HashSet<string> GetPermissionNamesIncludeByPrefix(IEnumerable<string>? permissions)
    {
        return GetPermissionNamesIncludeByPrefix(_permissionsMap.Values.ToList(), permissions);
    }
    
    public Permission? GetPermission(string permissionName)
    {
        _permissionsMap.TryGetValue(permissionName, out Permission permission);
        return permission;
    }
    
    public IEnumerable<Role> GetAllRoles()
    {
        return _rolesMap.Values.ToList();
    }
    
    /// <summary>
    /// Returns the id of each assigned role plus every role nested under it; unknown ids are
    /// skipped and null ids are logged.
    /// </summary>
    public HashSet<string> ExtractAllRoles(RolesAssignment rolesAssignment)
    {
        var ret = new HashSet<string>();
        if (rolesAssignment is null)
        {
            return ret;
        }

        if (rolesAssignment.Roles is not null)
        {
            foreach (string roleId in rolesAssignment.Roles)
            {
                var hasLoop = false;
                if (roleId is null)
                {
                    _logger.Warn($"roleId is null,  rolesAssignmentId: {rolesAssignment.Id}");
                    continue;
                }

                if (_rolesMap.TryGetValue(roleId, out Role role))
                {
                    // A fresh visited set for each top-level role means roles already seen under
                    // one assigned role are still collected under another.
                    ret.UnionWith(ExtractAllRoles(role, new HashSet<string>(), ref hasLoop));
                }
            }
        }

        return ret;
    }
    
    /// <summary>
    /// Unlinks the role from every parent's Roles list and drops it from _rolesMap; the cached sets
    /// in _permissionsPerRole keep the values Init computed until Init runs again.
    /// </summary>
    public bool DeleteRole(string roleId)
    {
        Role role = _rolesMap.Values.FirstOrDefault(x => x.Id == roleId);
        if (role is null)
        {
            return false;
        }

        List<Role> rolesToUpdate = _rolesMap.Values.Where(x => x.Roles?.Contains(roleId) == true).ToList();
        if (rolesToUpdate.Count > 0)
        {
            foreach (Role parentRole in rolesToUpdate)
            {
                parentRole.Roles.Remove(roleId);
            }
        }

        _rolesMap.Remove(roleId);
        return true;
    }
    
    /// <summary>
    /// Order matters: direct grants and role grants are unioned, then the assignment's own
    /// exclusions are removed, then the user-type and read-only filters run, so an assignment-level
    /// exclusion always beats any grant.
    /// </summary>
    public HashSet<string> ExtractAllPermissions(RolesAssignment rolesAssignment, bool isReadOnlyUser, string userType = null)
    {
        var ret = new HashSet<string>();
        if (rolesAssignment is null)
        {
            return ret;
        }

        if (rolesAssignment.Permissions is not null)
        {
            ret.UnionWith(GetPermissionNamesIncludeByPrefix(rolesAssignment.Permissions));
        }

        ret.UnionWith(ExtractAllRolesPermissions(rolesAssignment));

        if (rolesAssignment.PermissionsToExclude is not null)
        {
            ret.ExceptWith(GetPermissionNamesIncludeByPrefix(rolesAssignment.PermissionsToExclude));
        }

        ret = FilterPermissionsByUserType(userType, ret);
        ret = FilterPermissionsForReadOnlyUser(isReadOnlyUser, ret);
        return ret;
    }

    private HashSet<string> FilterPermissionsForReadOnlyUser(bool isReadOnlyUser, HashSet<string> permissions)
    {
        if (!isReadOnlyUser || _readOnlyRestrictedPermissions is null)
        {
            return permissions;
        }
        
        // Null or empty names are also dropped here.
        return permissions.Where(p => !string.IsNullOrEmpty(p) && !_readOnlyRestrictedPermissions.Contains(p)).ToHashSet();
    }

    private HashSet<string> FilterPermissionsByUserType(string userType, HashSet<string> permissions)
    {
        // A null userType leaves the set untouched. Otherwise a name is kept only if it is in the
        // catalogue and its UserType matches case-insensitively or is COMMON, so plain names
        // missing from the catalogue are dropped.
        if (userType is not null)
        {
            var filteredPermissions = new HashSet<string>();
            foreach (string permission in permissions)
            {
                Permission? permissionDetails = _permissionsMap.GetValueOrDefault(permission);
                if (permissionDetails is not null)
                {
                    if (permissionDetails.UserType.ToUpper() == userType.ToUpper() || permissionDetails.UserType.ToUpper() == "COMMON")
                    {
                        filteredPermissions.Add(permission);
                    }
                }
            }

            permissions = filteredPermissions;
        }

        return permissions;
    }

    private HashSet<string> ExtractAllRolesPermissions(RolesAssignment rolesAssignment, string userType = null)
    {
        var ret = new HashSet<string>();
        if (rolesAssignment is null)
        {
            return ret;
        }

        if (rolesAssignment.Roles is not null)
        {
            foreach (string roleId in rolesAssignment.Roles)
            {
                if (roleId is null)
                {
                    _logger.Warn($"roleId is null,  rolesAssignmentId: {rolesAssignment.Id}");
                    continue;
                }

                // Each role's exclusions are subtracted right after its grants are added, so they
                // remove names added by earlier roles but not by later ones: with roles [A, B],
                // where A grants x and B excludes x, x is dropped, but with [B, A] it stays.
                if (_permissionsPerRole.TryGetValue(roleId, out (HashSet<string> permissions, HashSet<string> permissionsToExclude) permissions))
                {
                    ret.UnionWith(GetPermissionNamesIncludeByPrefix(permissions.permissions));
                    ret.ExceptWith(GetPermissionNamesIncludeByPrefix(permissions.permissionsToExclude));
                }
            }
        }

        ret = FilterPermissionsByUserType(userType, ret);
        return ret;
    }

    private (HashSet<string> permissions, HashSet<string> permissionsToExclude) ExtractAllPermissions(Role role, HashSet<string>? visited)
    {
        // visited holds only the chain of ancestors, and each child gets its own copy. A cycle
        // stops at the repeated role, while a role shared by two branches is expanded in both.
        visited ??= new HashSet<string>();
        visited.Add(role.Id);

        var permissions = new HashSet<string>();
        var permissionsToExclude = new HashSet<string>();
        if (role.Permissions is not null)
        {
            permissions.UnionWith(GetPermissionNamesIncludeByPrefix(role.Permissions));
        }
        
        if (role.Roles is not null)
        {
            foreach (string innerRole in role.Roles)
            {
                if (!visited.Contains(innerRole) && _rolesMap.TryGetValue(innerRole, out Role iRole))
                {
                    (HashSet<string> permissions, HashSet<string> permissionsToExclude) innerPermissions = ExtractAllPermissions(iRole, new HashSet<string>(visited));
                    permissions.UnionWith(innerPermissions.permissions);
                    // Exclusions from nested roles bubble up and are also returned, so
                    // ExtractAllRolesPermissions subtracts them again.
                    permissionsToExclude.UnionWith(innerPermissions.permissionsToExclude);
                }
            }
        }

        if (role.PermissionsToExclude is not null)
        {
            permissionsToExclude.UnionWith(GetPermissionNamesIncludeByPrefix(role.PermissionsToExclude));
        }

        // The user-type filter runs before exclusions, and only when the role names a UserType.
        if (role.UserType is not null)
        {
            permissions = FilterPermissionsByUserType(role.UserType, permissions);
        }

        // Exclusions win over grants, including grants made directly on this role.
        permissions.ExceptWith(permissionsToExclude);
        return (permissions, permissionsToExclude);
    }
    
    /// <summary>
    /// Unlike the permission walk, visited is shared across siblings, so each role id is added
    /// once. hasLoop is set whenever a role is met again, which happens for a role reachable by two
    /// paths as well as for a true cycle.
    /// </summary>
    private HashSet<string> ExtractAllRoles(Role role, HashSet<string> visited, ref bool hasLoop)
    {
        var ret = new HashSet<string>();
        if (visited.Contains(role.Id))
        {
            hasLoop = true;
            return ret;
        }

        visited.Add(role.Id);
        ret.Add(role.Id);

        if (role.Roles is not null)
        {
            foreach (string innerRole in role.Roles)
            {
                if (_rolesMap.TryGetValue(innerRole, out Role iRole))
                {
                    ret.UnionWith(ExtractAllRoles(iRole, visited, ref hasLoop));
                }
            }
        }

        return ret;
    }
    
    /// <summary>
    /// Catalogue entry; its UserType is what FilterPermissionsByUserType compares, and COMMON
    /// matches every user type.
    /// </summary>
    public class Permission
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string UserType { get; set; }
    }

    /// <summary>
    /// Role definition: Roles lists nested role ids whose grants and exclusions are inherited, and
    /// Permissions and PermissionsToExclude may hold "*"-suffixed prefixes.
    /// </summary>
    public class BaseRole : IEntityRefId<string>
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public List<string> Roles { get; set; }
        public List<string> Permissions { get; set; }
        public string UserType { get; set; }
        public List<string> PermissionsToExclude { get; set; }
    }

    public class Role : BaseRole, IEntityAudit, IEntityCreatedOn, IEntityUpdatedOn
    {
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
        public AuditUserInfo AuditUserInfo { get; set; }
    }

    /// <summary>
    /// A user's grant record, resolved by ExtractAllPermissions and ExtractAllRoles; its own
    /// exclusions apply after its roles' grants.
    /// </summary>
    public class RolesAssignment : IEntityIntId, IEntityAudit, IEntityCreatedOn, IEntityUpdatedOn
    {
        public int Id { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
        public AuditUserInfo AuditUserInfo { get; set; }
        public List<string> Roles { get; set; }
        public List<string> Permissions { get; set; }
        public List<string> PermissionsToExclude { get; set; }
    }
}
