namespace CybeRia.Core;

public sealed class GiftCatalogItem
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    public int Coins { get; set; }
    public string ImageUrl { get; set; } = "";
    /// <summary>"inactive" and "disabled" gifts are left out of the picker.</summary>
    public string Status { get; set; } = "";
    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
}
