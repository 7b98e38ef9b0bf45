namespace LorreVex.Engine.Records;

/// <summary>A value of a binary XML column: the raw binary representation.</summary>
/// <param name="Bytes">The binary representation, held verbatim.</param>
public sealed record BinaryXmlValue(byte[] Bytes);
