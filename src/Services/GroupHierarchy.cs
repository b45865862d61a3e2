/*
 * Works on the flat list of customer groups, each naming its parent by ParentId, with an empty
 * ParentId for the top level. Flatten lists the tree depth-first, a child right after its parent;
 * Descendants collects a subtree, which Validate uses to refuse a parent that would create a
 * cycle.
 */
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

public static class GroupHierarchy
{
    /// <summary>
    /// Groups in tree order, siblings by name, each with its depth and its path as "A / B".
    /// </summary>
    public static List<GroupChoice> Flatten(IEnumerable<CustomerGroup> groups)
    {
        var result = new List<GroupChoice>();
        void Add(string parentId, string prefix, int depth)
        {
            foreach (var group in groups.Where(g => g.ParentId == parentId).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                result.Add(new GroupChoice { Id = group.Id, Name = group.Name, FullName = prefix + group.Name, Depth = depth });
                Add(group.Id, prefix + group.Name + " / ", depth + 1);
            }
        }
        Add(string.Empty, string.Empty, 0);
        return result;
    }

    /// <summary>
    /// The group's id and the ids of all groups below it.
    /// </summary>
    public static HashSet<string> Descendants(IEnumerable<CustomerGroup> groups, string id)
    {
        var result = new HashSet<string> { id };
        int count;
        do
        {
            count = result.Count;
            // Each pass adds the children of every id found so far, and the loop ends when a pass
            // adds nothing; ToList fixes a pass's results before UnionWith changes the set.
            result.UnionWith(groups.Where(g => result.Contains(g.ParentId)).Select(g => g.Id).ToList());
        }
        while (result.Count > count);
        return result;
    }

    public static string? Validate(IEnumerable<CustomerGroup> groups, string? editingId, string name, string parentId)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Bitte einen Namen für die Gruppe eingeben.";
        }
        // A chosen parent must exist and, when editing, may be neither the group itself nor below
        // it, since Descendants includes the given id.
        if (parentId.Length > 0 &&
            (groups.All(g => g.Id != parentId) || editingId != null && Descendants(groups, editingId).Contains(parentId)))
        {
            return "Die gewählte übergeordnete Gruppe ist nicht möglich.";
        }
        // Sibling names must differ after trimming, ignoring case, with the edited group left out
        // of the comparison.
        return groups.Any(g => g.Id != editingId && g.ParentId == parentId &&
                               string.Equals(g.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ? "Auf dieser Ebene gibt es bereits eine Gruppe mit diesem Namen."
            : null;
    }
}
