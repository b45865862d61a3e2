namespace AuthCodeDesk.Models;

public sealed class CustomerGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Empty for a top-level group.
    /// </summary>
    public string ParentId { get; set; } = string.Empty;
}
