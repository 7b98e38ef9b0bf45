namespace LorreVex.Licensing;

/// <summary>The parts of the program a licence has to grant before they run.</summary>
public enum Feature
{
    /// <summary>Writing recovered data: recovery, conversion, extraction, recovery images, saved query results.</summary>
    Export,
    /// <summary>More than 50 deleted records in the table preview.</summary>
    DeletedRecordDetails,
    /// <summary>The safe repair levels.</summary>
    RepairSafe,
    /// <summary>The advanced repair level.</summary>
    RepairAdvanced,
    /// <summary>Patching pages by hand in the hex inspector.</summary>
    GuidedRepair,
}
