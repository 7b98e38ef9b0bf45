using LorreVex.Engine.Metadata;
using LorreVex.Storage;

namespace LorreVex.UI.ViewModels;

/// <param name="Pages">
/// contagem bruta de paginas.
/// </param>
/// <param name="Tone">
/// Código de cor pré-computado (palavra-chave `ok`, `warn`, `bad`, `muted` ou
/// `plain`) para que a planilha principal e o painel de inspeção concordem na
/// saúde de um banco sem que reimplementem a regra de severidade.
/// </param>
public sealed record FoundRow(
    FoundDatabase Database,
    string Kind,
    string Name,
    string Size,
    string Pages,
    string Pieces,
    string File,
    string Note,
    string Tone)
{
    /// <summary>Versão SQL Server inferida do banco.</summary>
    public string SqlVersion => VersionOf(Database);

    /// <summary>
    /// Ticked is a settable property, so it takes part in record equality; ticking a row makes it
    /// unequal to an otherwise identical copy.
    /// </summary>
    public bool Ticked { get; set; }

    public static string VersionOf(FoundDatabase d)
    {
        // Raw finds are labelled only by whether a file header was read; their version fields are
        // never consulted.
        if (d.IsRaw)
            return d.HasFileHeader ? Strings.RootPage : Strings.RootError;

        // Sem página de boot legível (página corrompida). A versão ainda pode ser
        // inferida do arquivo principal (.mdf) ou da demonstração.
        if (d.DatabaseVersion == 0)
        {
            if (d.Kind == FoundKind.Demo) return Strings.LocalDemo; 
            // File id 1 marks the primary file; any other id is shown as secondary.
            return d.FileId == 1 ? Strings.LocalPrincipal : Strings.LocalSecondary;
        }

        var product = SqlVersions.ForDbVersion(d.DatabaseVersion)?.Product
                      ?? $"SQL (DbBootVers {d.DatabaseVersion})";
        var build = d.ServerBuild != null ? Strings.ServerBuild + d.ServerBuild + Strings.EndPss : "";

        // CMPLEVL pode estar ausente.
        var compat = d.CompatibilityLevel > 0 ? $" · level {d.CompatibilityLevel}" : "";
        // The compat text carries its own leading separator.
        return $"{product}{build}{compat}";
    }
}
