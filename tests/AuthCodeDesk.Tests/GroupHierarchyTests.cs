/*
 * Checks GroupHierarchy against a flat list of groups linked by ParentId and stored out of tree
 * order: Alpha holds Beta, Beta holds Gamma, and Delta is a separate root.
 */
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;

namespace AuthCodeDesk.Tests;

public sealed class GroupHierarchyTests
{
    private readonly List<CustomerGroup> _groups =
    [
        new() { Id = "d", Name = "Delta" },
        new() { Id = "c", Name = "Gamma", ParentId = "b" },
        new() { Id = "b", Name = "Beta", ParentId = "a" },
        new() { Id = "a", Name = "Alpha" }
    ];

    [Fact]
    public void FlattenListsTheTreeInOrderWithDepthAndFullName()
    {
        var choices = GroupHierarchy.Flatten(_groups);

        // Roots come in name order, and each is followed depth-first by its subtree. A full name
        // joins the ancestor names with " / ".
        Assert.Equal(["Alpha", "Alpha / Beta", "Alpha / Beta / Gamma", "Delta"], choices.Select(c => c.FullName));
        Assert.Equal([0, 1, 2, 0], choices.Select(c => c.Depth));
        Assert.Equal("Gamma", choices[2].Name);
    }

    [Fact]
    public void DescendantsHoldTheGroupAndItsWholeSubtree()
    {
        // Descendants include the group itself. Their order is not fixed, so Order() is applied
        // before comparing.
        Assert.Equal(["a", "b", "c"], GroupHierarchy.Descendants(_groups, "a").Order());
        Assert.Equal(["d"], GroupHierarchy.Descendants(_groups, "d"));
    }

    [Fact]
    public void ValidateRefusesBadNamesAndParentsButAcceptsRenamingTheGroupItself()
    {
        // A non-null result means refused: a blank name, a name that matches a sibling's
        // regardless of case, an unknown parent, a parent inside the group's own subtree, or the
        // group as its own parent.
        Assert.NotNull(GroupHierarchy.Validate(_groups, null, " ", ""));
        Assert.NotNull(GroupHierarchy.Validate(_groups, null, "alpha", ""));
        Assert.NotNull(GroupHierarchy.Validate(_groups, null, "Neu", "x"));
        Assert.NotNull(GroupHierarchy.Validate(_groups, "a", "Alpha", "c"));
        Assert.NotNull(GroupHierarchy.Validate(_groups, "a", "Alpha", "a"));

        // Names clash only among siblings, and the group being edited is left out of the check. So
        // recasing a group's own name passes, and so does a second Beta under Delta.
        Assert.Null(GroupHierarchy.Validate(_groups, "b", "BETA", "a"));
        Assert.Null(GroupHierarchy.Validate(_groups, null, "Beta", "d"));
    }
}
