/*
 * Defines the permission name constants and an immutable snapshot that assigns each player one
 * group and gives each group a set of permissions. Names, groups and permissions are matched
 * case-insensitively. A lookup goes from player to group, falling back to DefaultGroup, and then
 * to that group's permissions. WithFullRights and WithAssignment never change a snapshot; they
 * flatten its grants and assignments and build a new one. ForAdmins and Empty are ready-made
 * snapshots.
 */
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Authority
{
    public static class ForeverPermissions
    {
        public const string WorldGeo="world.geo";
        public const string WorldWaterInspect="world.water.inspect";
        public const string Teleport="cmd.tp";
        public const string TeleportGeo="cmd.tp.geo";
        public const string Fly="cmd.fly";
        public const string Vanish="cmd.vanish";
        public const string Time="cmd.time";
        public const string SimSpeed="cmd.simspeed";
        public const string WeatherControl="cmd.weather";
        public const string Fruit="cmd.fruit";
        public const string GoapCommands="cmd.goap";
        public const string GoapUi="ui.goap";
        public const string ServerPerfUi="ui.perf.server";
        public const string BuildingRemove="world.building.remove";
        public const string Bots="cmd.bots";
        public const string MovementTune="cmd.movement";
        public const string WorldWipe="world.wipe";
        public const string AdminGroups="admin.groups";
        public const string ItemGrant="cmd.grant";
        public const string WorldDesign="world.design";

        /// <summary>
        /// All lists each of the 20 constants once. ForAdmins and WithFullRights use it to grant
        /// every permission.
        /// </summary>
        public static readonly IReadOnlyList<string> All=new[]
        {
            WorldGeo,WorldWaterInspect,Teleport,TeleportGeo,Fly,Vanish,Time,SimSpeed,WeatherControl,Fruit,
            GoapCommands,GoapUi,ServerPerfUi,BuildingRemove,Bots,MovementTune,WorldWipe,AdminGroups,ItemGrant,WorldDesign
        };
    }

    public sealed class PermissionSnapshot
    {
        readonly Dictionary<string,HashSet<string>> groupPermissions;
        readonly Dictionary<string,string> playerGroups;
        readonly HashSet<string> groups;
        public const string OverrideGroup="OVERRIDE";

        public PermissionSnapshot(IEnumerable<(string Group,string Permission)> grants,IEnumerable<(string Player,string Group)> assignments,string defaultGroup,IEnumerable<string> knownGroups=null)
        {
            groupPermissions=new Dictionary<string,HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
            // Duplicate grants collapse. Group names that differ only in case merge under the
            // spelling seen first.
            foreach(var(group,permission)in grants)
            {
                if(!groupPermissions.TryGetValue(group,out HashSet<string>permissions))
                    groupPermissions[group]=permissions=new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                permissions.Add(permission);
            }
            playerGroups=new Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);
            // Player names are trimmed and blank ones skipped. When a player appears twice, the
            // later assignment wins, which WithFullRights relies on.
            foreach((string player,string group)in assignments)
                if(!string.IsNullOrWhiteSpace(player))playerGroups[player.Trim()]=group;
            DefaultGroup=defaultGroup;
            // A group with no grants exists only when it is listed in knownGroups or is the
            // default group.
            groups=new HashSet<string>(knownGroups??new string[0],System.StringComparer.OrdinalIgnoreCase);
            groups.UnionWith(groupPermissions.Keys);
            if(defaultGroup!=null)groups.Add(defaultGroup);
        }

        public IReadOnlyCollection<string> Groups=>groups;
        /// <summary>
        /// Returns the stored spelling of the group matching the trimmed input, or null when none
        /// matches.
        /// </summary>
        public string FindGroup(string group)=>group==null?null:groups.FirstOrDefault(g=>g.Equals(group.Trim(),System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Creates one ADMIN group with every permission and no default group, so unlisted players
        /// get no permissions.
        /// </summary>
        public static PermissionSnapshot ForAdmins(IEnumerable<string> admins)=>new PermissionSnapshot(ForeverPermissions.All.Select(p=>("ADMIN",p)),admins.Select(a=>(a,"ADMIN")),null);
        public string DefaultGroup{get;}

        public PermissionSnapshot WithFullRights(IEnumerable<string> players)
        {
            // Grants every permission to an OVERRIDE group and appends the listed players to it.
            // Since later assignments win, they leave their previous group.
            IEnumerable<(string Group,string Permission)> grants=groupPermissions.SelectMany(g=>g.Value.Select(p=>(g.Key,p)))
                .Concat(ForeverPermissions.All.Select(p=>(OverrideGroup,p)));
            IEnumerable<(string Player,string Group)> assignments=playerGroups.Select(a=>(a.Key,a.Value))
                .Concat(players.Select(n=>(n,OverrideGroup)));
            // OVERRIDE is filtered from knownGroups, but it stays in Groups as long as it has
            // grants.
            return new PermissionSnapshot(grants,assignments,DefaultGroup,groups.Where(g=>g!=OverrideGroup));
        }
        public PermissionSnapshot WithAssignment(string player,string group)
        {
            // Drops the player's existing assignment case-insensitively. A null group leaves the
            // player unassigned, so GroupOf falls back to DefaultGroup.
            IEnumerable<(string Player,string Group)> assignments=playerGroups.Where(a=>!a.Key.Equals(player,System.StringComparison.OrdinalIgnoreCase)).Select(a=>(a.Key,a.Value));
            if(group!=null)assignments=assignments.Concat(new[]{(player,group)});
            return new PermissionSnapshot(groupPermissions.SelectMany(g=>g.Value.Select(p=>(g.Key,p))),assignments,DefaultGroup,groups);
        }
        public string GroupOf(string player)
        {
            // A null or unassigned player gets DefaultGroup, which may be null.
            return player!=null && playerGroups.TryGetValue(player.Trim(),out string group)?group:DefaultGroup;
        }
        public IReadOnlyCollection<string> PermissionsOf(string player)
        {
            string group=GroupOf(player);
            // A group with no grants, or no group at all, yields the shared empty collection
            // instead of null.
            return group!=null && groupPermissions.TryGetValue(group,out HashSet<string> permissions)
                ? permissions : None;
        }
        static readonly IReadOnlyCollection<string> None=new string[0];
        public bool Has(string player,string permission)=>PermissionsOf(player).Contains(permission);
        /// <summary>
        /// Has no groups and no default group, so Has is false for every player.
        /// </summary>
        public static PermissionSnapshot Empty {get;}=new PermissionSnapshot(new(string,string)[0],new(string,string)[0],null);
    }
}
