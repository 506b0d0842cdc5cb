namespace DorviLia.ConfigTool.Models;

/// <summary>
/// A phonebook folder and the folders under it.
/// </summary>
public class PhonebookCatalog
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<PhonebookCatalog> SubCatalogs { get; set; } = new List<PhonebookCatalog>();
}
