namespace Nexus.Connector.Adapters.Database;

/// <summary>Where the catalogue lies in a till's table; saved as JSON in the settings.</summary>
public sealed record CatalogMapping
{
    public string ProductTable { get; init; } = "";
    public string IdColumn { get; init; } = "";
    public string NameColumn { get; init; } = "";
    public string PriceColumn { get; init; } = "";
    public string? CategoryColumn { get; init; }
    /// <summary>Second table holding the families, joined on its id column to CategoryColumn.</summary>
    public string? CategoryTable { get; init; }
    public string? CategoryTableIdColumn { get; init; }
    public string? CategoryTableNameColumn { get; init; }
    public string? BarcodeColumn { get; init; }
    public string? ActiveColumn { get; init; }
    /// <summary>100 when the till stores dinars, 1 when it stores centimes.</summary>
    public int PriceToCentsFactor { get; init; } = 100;
    /// <summary>0 to 100.</summary>
    public int Confidence { get; init; }
}
