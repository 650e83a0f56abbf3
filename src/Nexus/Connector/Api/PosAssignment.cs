namespace Nexus.Connector.Api;

using System.Text.Json.Serialization;

/// <summary>
/// Wire shape of a single PosAssignment row. Snake-case property names map the
/// JSON keys onto the record's properties.
/// </summary>
public sealed record PosAssignment(
    [property: JsonPropertyName("version")]
    int Version,
    [property: JsonPropertyName("kind")]
    string Kind,
    [property: JsonPropertyName("location")]
    string Location,
    [property: JsonPropertyName("database")]
    string Database,
    [property: JsonPropertyName("product_table")]
    string ProductTable,
    [property: JsonPropertyName("id_column")]
    string IdColumn,
    [property: JsonPropertyName("name_column")]
    string NameColumn,
    [property: JsonPropertyName("price_column")]
    string PriceColumn,
    [property: JsonPropertyName("category_column")]
    string? CategoryColumn = null,
    [property: JsonPropertyName("category_table")]
    string? CategoryTable = null,
    [property: JsonPropertyName("category_table_id_column")]
    string? CategoryTableIdColumn = null,
    [property: JsonPropertyName("category_table_name_column")]
    string? CategoryTableNameColumn = null,
    [property: JsonPropertyName("active_column")]
    string? ActiveColumn = null,
    [property: JsonPropertyName("price_to_cents_factor")]
    int PriceToCentsFactor = 100);
