namespace Braneto.Shared;

/// <summary>Identifiers everyone builds against, outside the settings file and the wire protocol.</summary>
internal static class Product
{
    /// <summary>The product's name, where a person reads it.</summary>
    public const string Name = "Braneto";

    /// <summary>The documentation address.</summary>
    public const string DocsUrl = "https://product.example/docs/";

    /// <summary>The data-directory override variable.</summary>
    public const string DataDirVariable = "BRANETO_DATA_DIR";
}
