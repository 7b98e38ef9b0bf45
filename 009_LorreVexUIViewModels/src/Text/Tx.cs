namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the open-database page by key. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Tx
{
    public static string Get(string key) => key switch
    {
        "job.analyze" => "Analyze",          // also the Analyze page key
        "job.convert" => "Convert backup",   // the operation name of Session.ConvertBackupAsync's job
        "filter.backup" => "Database files|*.mdf",
        "ext.bak" => ".mdf",                 // conversion writes a data file
        _ => "",
    };
}
