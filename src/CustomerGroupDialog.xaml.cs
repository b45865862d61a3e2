/*
 * Collects a name and a parent for a new or edited customer group. The parent list holds every
 * flattened group except those GroupHierarchy.Descendants returns for the edited group. The dialog
 * closes with a true result only when GroupHierarchy.Validate reports no error.
 */
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;
using System.Windows;

namespace AuthCodeDesk;

public partial class CustomerGroupDialog
{
    private readonly IReadOnlyCollection<CustomerGroup> _groups;
    private readonly string? _editingId;

    public string GroupName => NameBox.Text.Trim();
    public string ParentId => ParentBox.SelectedValue as string ?? string.Empty;

    public CustomerGroupDialog(IReadOnlyCollection<CustomerGroup> groups, CustomerGroup? editing = null, string parentId = "")
    {
        InitializeComponent();
        _groups = groups;
        _editingId = editing?.Id;
        Title = editing == null ? "Gruppe / Untergruppe anlegen" : "Gruppe bearbeiten";
        NameBox.Text = editing?.Name ?? string.Empty;
        // A new group excludes nothing. When editing, the descendants are left out of the choices,
        // so the dialog never offers them as the group's new parent.
        var excluded = editing == null ? new HashSet<string>() : GroupHierarchy.Descendants(groups, editing.Id);
        // This entry has an empty Id and stands for a top-level group. An empty Id is also what
        // ParentId yields when nothing is selected.
        var items = new List<GroupChoice> { new() { Id = string.Empty, FullName = "— Hauptgruppe —" } };
        items.AddRange(GroupHierarchy.Flatten(groups).Where(g => !excluded.Contains(g.Id)));
        ParentBox.ItemsSource = items;
        ParentBox.SelectedValue = editing?.ParentId ?? parentId;
        // If the requested parent id matches no item in the list, SelectedIndex stays -1 and the
        // top-level entry is chosen instead.
        if (ParentBox.SelectedIndex < 0)
        {
            ParentBox.SelectedIndex = 0;
        }
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // _editingId is null for a new group. Any error text keeps the dialog open and is shown
        // instead.
        var error = GroupHierarchy.Validate(_groups, _editingId, GroupName, ParentId);
        if (error != null)
        {
            ErrorText.Text = error;
            return;
        }
        // Setting DialogResult closes the modal dialog, so callers read GroupName and ParentId
        // afterwards.
        DialogResult = true;
    }
}
