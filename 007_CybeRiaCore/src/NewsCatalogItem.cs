namespace CybeRia.Core;

public sealed class NewsCatalogItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Body { get; set; } = "";
    public string Type { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public string ActionUrl { get; set; } = "";
    public DateTime? CreatedAt { get; set; }
    public DateTime? PublishAt { get; set; }
    public bool ShowAfterLogin { get; set; }
}
