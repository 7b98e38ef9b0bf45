namespace LorreVex.Engine.Records;

/// <summary>A value of a binary XML column: the raw binary representation (<c>sql.md §11.4</c>).</summary>
/// <param name="Bytes">The binary representation, held verbatim.</param>
public sealed record BinaryXmlValue(byte[] Bytes);
