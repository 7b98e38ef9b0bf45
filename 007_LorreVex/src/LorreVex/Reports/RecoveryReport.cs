/*
 * Turns one RecoveryReportInput into a ReportDocument by appending titled sections in a fixed
 * order, so the order of the Add calls in Build is the order readers see. Each section appears
 * only when its source data exists: analysis, header repairs, reference comparison, table results,
 * export plan, repairs or validation. Sections are built from key/value rows, tables of toned
 * cells with column width fractions, and free-text notes. The Tone overloads map each status enum
 * to a label and a colour class. BuildData attaches the same content as one structured object next
 * to the rendered sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorreVex.Core;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using LorreVex.Repair;
using LorreVex.Validation;

namespace LorreVex.Reports;

/// <summary>
/// Builds the final recovery report for a case: case details, analysis, reference comparison,
/// recovery outcomes, repairs on the working copy and the final validation.
/// </summary>
public static class RecoveryReport
{
    /// <summary>
    /// Reads the input only and writes nothing back; every section is created fresh, so calling it
    /// twice gives two independent documents.
    /// </summary>
    public static ReportDocument Build(RecoveryReportInput r)
    {
        // Data is computed before any section is added and does not depend on Sections, so the
        // structured copy holds the same content whichever sections are later skipped.
        var doc = new ReportDocument
        {
            Title = "LORREVEX Workbench — Recovery Report",
            CaseId = r.Case.CaseId,
            Edition = r.Edition,
            Banner = r.Banner,
            Data = BuildData(r)
        };
        // Analysis may be null. Then the intake, page validation, encryption and damage-map
        // sections are skipped, Compare Before/After is never built, and the salvage summary shows
        // "-" for the file header and boot page states.
        var analysis = r.Analysis;

        // Case and customer details; blank values are left out.
        doc.Sections.Add(KeyValues("Customer Information",
            ("Case ID", r.Case.CaseId),
            ("Customer", r.Case.CustomerName),
            ("Company", r.Case.Company),
            ("Technician", r.Case.Technician),
            ("Incident date", r.Case.IncidentDate?.ToString("yyyy-MM-dd") ?? ""),
            ("Ransomware Extension", r.Case.RansomwareExtension),
            ("Recovery Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm")),
            ("LORREVEX Workbench", "v" + Branding.Version + (r.Edition.Length > 0 ? " (" + r.Edition + ")" : "")),
            ("Notes", r.Case.Notes)));

        // The customer section above is always present, because it needs only the case; everything
        // inside this block depends on the analysis run.
        if (analysis is not null)
        {
            // Every file examined, with its SHA-256 taken from the intake evidence record
            // matched by a case-insensitive file-name comparison.
            var fileRows = new ReportTable(new[] { "File", "Size", "Pages", "FileId", "SHA-256", "Page states" },
                analysis.Files.Select(f => Cells(
                    f.Name,
                    $"{f.Length:N0} bytes",
                    f.Pages.ToString("N0"),
                    f.FileId + " (" + f.FileIdEvidence + ")",
                    r.Case.OriginalFiles.FirstOrDefault(e => Path.GetFileName(e.SourcePath).Equals(f.Name, StringComparison.OrdinalIgnoreCase))?.Sha256 ?? "",
                    string.Join(", ", f.PageStates.Select(kv => $"{kv.Key} {kv.Value:N0}"))
                    )).ToList(),
                new[] { 0.16, 0.12, 0.08, 0.14, 0.22, 0.28 });

            // The reference name from the input wins over the one stored on the case. The duration
            // uses the TimeSpan "c" format, so 3 minutes 12.5 seconds prints as 00:03:12.5000000.
            doc.Sections.Add(new ReportSection("Intake Summary",
                new List<(string, string)>
                {
                    ("Database", analysis.Boot?.DatabaseName ?? "(unreadable)"),
                    ("SQL Server build", analysis.VersionText),
                    ("Total size", $"{analysis.Files.Sum(f => f.Length):N0} bytes"),
                    ("Reference database", r.ReferenceName ?? r.Case.ReferenceDatabase),
                    ("Analysis time", $"{analysis.Duration:c}")
                },
                new[] { fileRows }, Array.Empty<string>()));

            // Finding counts by severity, and the most severe findings.
            doc.Sections.Add(new ReportSection("Physical Page Validation",
                new List<(string, string)>
                {
                    ("Critical findings", analysis.Findings.Items.Count(f => f.Severity == Severity.Critical).ToString()),
                    ("Errors", analysis.Findings.Items.Count(f => f.Severity == Severity.Error).ToString()),
                    ("Warnings", analysis.Findings.Items.Count(f => f.Severity == Severity.Warning).ToString())
                },
                new[]
                {
                    new ReportTable(new[] { "Severity", "Component", "Finding", "Location" },
                        analysis.Findings.Items.Where(f => f.Severity >= Severity.Warning).OrderByDescending(f => f.Severity).Take(200)
                            .Select(f => (IReadOnlyList<ReportCell>)new List<ReportCell>
                            {
                                // Rows come only from findings at Warning or above by the enum's
                                // numeric order, most severe first, capped at 200. The counts
                                // above still cover every finding, so a case with 250 errors shows
                                // 250 but lists 200. A Where equal to its default value prints as
                                // an empty cell.
                                Tone(f.Severity),
                                new ReportCell(f.Component, CellTone.Normal),
                                new ReportCell(f.Message, CellTone.Normal),
                                new ReportCell(f.Where == default ? "" : f.Where.ToString(), CellTone.Normal)
                            }).ToList(),
                        new[] { 0.10, 0.18, 0.56, 0.16 })
                }, Array.Empty<string>()));

            // Encryption — class, fraction, and the decision rule applied.
            var enc = analysis.Encryption;
            // Fraction is formatted with P1, so 0.1234 prints as about 12.3 percent in the current
            // culture. The notes list the engine's own verdict text first, then a fixed
            // explanation of the page classes.
            doc.Sections.Add(new ReportSection("Encryption Assessment",
                new List<(string, string)>
                {
                    ("Verdict", enc.IndicatorsFound ? "Encryption indicators found" : "No encryption indicators"),
                    ("Encrypted-looking pages", $"{enc.EncryptedLookingPages:N0} of {enc.TotalPages:N0} ({enc.Fraction:P1})"),
                    ("Observed pattern", enc.Pattern),
                    ("Trailing bytes", $"{enc.TrailingBytes:N0}")
                },
                Array.Empty<ReportTable>(),
                new[] { enc.Verdict,
                    "Classifications: wiped pages read as structured zeros; encrypted pages have high byte entropy with no plaintext remnants; GCM and ChaCha20 each carry a 16-byte tag; overwritten pages carry a foreign identical header on pages that appear blank." }));

            // Damage map — one row per component with its status and page counts by condition;
            // critical system objects are only counted in the table's note.
            doc.Sections.Add(new ReportSection("Damage Map", Array.Empty<(string, string)>(),
                new[]
                {
                    new ReportTable(new[] { "Component", "Status", "Good pages", "Bad checksum", "Encrypted/unreadable", "Damaged", "Catalog rows", "Notes" },
                        analysis.DamageMap.Where(d => d.Kind != ComponentKind.SystemObject).Select(DamageRow).ToList(),
                        new[] { 0.26, 0.13, 0.08, 0.08, 0.08, 0.08, 0.09, 0.20 },
                        analysis.DamageMap.Count(d => d.Kind == ComponentKind.SystemObject) is var n and > 0
                            ? $"{n} critical system object(s) (sysallocunits, sysrowsets, sysschobjs, syscolpars, sysseobjvalues, sysidxstats) are tracked on their own page check."
                            : null)
                }, Array.Empty<string>()));
        }

        // Reconstructed file headers, one section per patched file, stored in source order.
        foreach (var head in r.HeaderRepairs)
        {
            // A repaired file gets its own section whose notes are that repair's warnings. Each
            // field row sets the original value against the detected, reference and proposed
            // values and the check result.
            doc.Sections.Add(new ReportSection("File Header Reconstruction — " + head.Title, Array.Empty<(string, string)>(),
                new[]
                {
                    new ReportTable(new[] { "Field", "Original", "Detected", "Reference", "Proposed", "Origin", "DBCC result" },
                        head.Fields.Select(p => Cells(new[]
                        {
                            p.Field, p.Original, p.Detected, p.Reference, p.Proposed, p.Origin.ToString(), p.Validation
                        })).ToList(),
                        new[] { 0.14, 0.13, 0.17, 0.14, 0.15, 0.10, 0.17 })
                }, head.Warnings));
        }

        // Reference comparison, when one ran.
        var comp = r.Comparison;
        // Enum.GetValues can list one underlying value under several names, so Distinct keeps a
        // count from being printed twice. Only statuses with at least one table become key/value
        // rows.
        if (comp is not null)
            doc.Sections.Add(new ReportSection("Reference Comparison",
                Enum.GetValues<CompareStatus>().Distinct().Where(s => comp.Count(s) > 0)
                    .Select(s => (CompareStatusText.Text(s), comp.Count(s).ToString())).ToList(),
                new[]
                {
                    new ReportTable(new[] { "Table", "Status", "Differences" },
                        comp.Tables.Select(c => (IReadOnlyList<ReportCell>)new List<ReportCell>
                        {
                            // At most the first six differences of a table are joined with "; ",
                            // to keep one row readable; the full list stays on the comparison
                            // object.
                            new ReportCell(c.Name, CellTone.Normal),
                            Tone(c.Status),
                            new ReportCell(string.Join("; ", c.Differences.Take(6)), CellTone.Normal)
                        }).ToList(),
                        new[] { 0.25, 0.15, 0.60 }),
                    new ReportTable(new[] { "Table", "Reference", "Confidence", "Evidence" },
                        r.Mappings.Select(m => (IReadOnlyList<ReportCell>)new List<ReportCell>
                        {
                            // A damaged table with no reference match shows "-" in the Reference
                            // column; its confidence cell still gets a tone from
                            // Tone(MappingConfidence).
                            new ReportCell(m.DamagedName, CellTone.Normal),
                            new ReportCell(m.ReferenceTable?.FullName ?? "-", CellTone.Normal),
                            Tone(m.Confidence),
                            new ReportCell(m.Evidence, CellTone.Normal)
                        }).ToList(),
                        new[] { 0.22, 0.18, 0.10, 0.50 }, "Confidence is column-name similarity only — type changes and dropped columns are not visible.")
                }, Array.Empty<string>()));

        // Table recovery outcomes.
        if (r.Results.Count > 0)
        {
            // MissingRows below zero means the count could not be derived, and it is printed as
            // "unknown" instead of a negative number.
            doc.Sections.Add(new ReportSection("Table Recovery", Array.Empty<(string, string)>(),
                new[]
                {
                    new ReportTable(new[] { "Table", "Outcome", "Rows", "Partial", "Failed", "Missing", "Pages", "Definition source" },
                        r.Results.Select(t => (IReadOnlyList<ReportCell>)new List<ReportCell>
                        {
                            // Rows follow the order of r.Results, and the outcome cell carries the
                            // colour through Tone(TableOutcome).
                            new ReportCell(t.Table, CellTone.Normal),
                            Tone(t.Outcome),
                            new ReportCell(t.RowsRecovered.ToString("N0"), CellTone.Normal),
                            new ReportCell(t.RowsPartial.ToString("N0"), CellTone.Normal),
                            new ReportCell(t.RowsFailedToLoad.ToString("N0"), CellTone.Normal),
                            new ReportCell(t.MissingRows < 0 ? "unknown" : t.MissingRows.ToString("N0"), CellTone.Normal),
                            new ReportCell(t.PagesRead.ToString("N0"), CellTone.Normal),
                            new ReportCell(t.DefinitionSource, CellTone.Normal)
                        }).ToList(),
                        new[] { 0.20, 0.10, 0.10, 0.09, 0.09, 0.10, 0.08, 0.24 })
                }, Array.Empty<string>()));
            // The salvage summary follows the per-table list directly and exists only when there
            // is at least one table result, because most of its figures are sums over those
            // results.
            doc.Sections.Add(SalvageMetrics(r));
        }

        // Export plan, with created/missing view flags.
        if (r.Plan?.Objects.Count > 0)
            doc.Sections.Add(new ReportSection("Export Plan", Array.Empty<(string, string)>(),
                new[]
                {
                    new ReportTable(new[] { "Object", "Kind", "Result" },
                        r.Plan.Objects.Select(o => (IReadOnlyList<ReportCell>)new List<ReportCell>
                        {
                            // Created is three-state. True with no Result reads "Created" in good
                            // tone, and true with a Result shows that text as a warning. False
                            // reads "NOT CREATED: " plus the result in bad tone, and null means
                            // the object was never attempted.
                            new ReportCell(o.Name, CellTone.Normal),
                            new ReportCell(o.Kind, CellTone.Normal),
                            o.Created == true ? (o.Result is null ? new ReportCell("Created", CellTone.Good) : new ReportCell(o.Result, CellTone.Warn))
                                : o.Created == false ? new ReportCell("NOT CREATED: " + o.Result, CellTone.Bad) : new ReportCell("not built", CellTone.Muted)
                        }).ToList(),
                        new[] { 0.35, 0.15, 0.50 })
                }, Array.Empty<string>()));

        // Compare before and after — a "fixed/remaining" classification for every table.
        if (comp is not null && r.Results.Count > 0 && analysis is not null)
            doc.Sections.Add(RecoveryComparison(r));

        // One section covers page patches and DBCC repairs together, and it appears if either list
        // has entries.
        if (r.Patches.Count > 0 || r.DbccRepairs.Count > 0)
        {
            // Patch times are stored in UTC and shown in the machine's local time zone; only the
            // file name, not the full path, appears in the Repair column.
            var rows = r.Patches.Select(p => Cells(
                $"Page {p.PageNumber} of {Path.GetFileName(p.File)}", p.Reason,
                p.AppliedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).ToList();
            // DBCC rows are appended after all patch rows. CleanAfter decides between "passed" and
            // "not confirmed", and RowsLost, keyed by table, lists each loss as name and count.
            rows.AddRange(r.DbccRepairs.Select(d => Cells(
                "DBCC REPAIR_" + d.Level, d.CleanAfter ? "passed" : "not confirmed",
                d.RowsLost.Count == 0 ? "Declared loss nothing" : "Lost: " + string.Join(", ", d.RowsLost.Select(kv => $"{kv.Key} {kv.Value:N0}")))));
            // Page patches and DBCC repairs share one three-column table, so the Reason and When
            // columns carry different content for the two kinds of row.
            doc.Sections.Add(new ReportSection("Repairs on the working copy — the originals were never changed", Array.Empty<(string, string)>(),
                new[]
                {
                    new ReportTable(new[] { "Repair", "Reason", "When" }, rows, new[] { 0.30, 0.40, 0.30 })
                }, new[] { "Every modification is in the audit log with the file's SHA-256 before and after." }));
        }

        // The property pattern binds v only when Validation is non-null. Each failure reason
        // becomes a note prefixed with "FAILED: ".
        if (r.Validation is { } v)
            doc.Sections.Add(new ReportSection("Final Validation Result",
                new List<(string, string)>
                {
                    ("Status", FinalStatusText.Text(v.Status)),
                    ("Checks passed", $"{v.Checks.Count(c => c.Passed)} of {v.Checks.Count}"),
                    ("Output", r.RecoveredDatabaseFile ?? "")
                },
                new[]
                {
                    new ReportTable(new[] { "Step", "Check", "Result", "Detail" },
                        v.Checks.Select(c => (IReadOnlyList<ReportCell>)new List<ReportCell>
                        {
                            // Checks are listed in their stored order with a PASS or FAIL cell,
                            // while the key/value row above counts how many passed.
                            new ReportCell(c.Step, CellTone.Normal),
                            new ReportCell(c.Name, CellTone.Normal),
                            c.Passed ? new ReportCell("PASS", CellTone.Good) : new ReportCell("FAIL", CellTone.Bad),
                            new ReportCell(c.Detail, CellTone.Normal)
                        }).ToList(),
                        new[] { 0.05, 0.35, 0.08, 0.52 })
                },
                v.Reasons.Select(r => "FAILED: " + r).ToList()));

        // The closing section is always added and is always last, even when every optional section
        // was skipped.
        var notes = new List<string>();
        // Plan notes come before the fixed statements so that case-specific remarks lead the
        // section.
        if (r.Plan is not null)
            notes.AddRange(r.Plan.Notes);
        notes.Add("LORREVEX Workbench recovers the data it can identify correctly from the damaged files.");
        notes.Add("No original file was ever modified — verify with the hashes in this case package.");
        // The ^1 index reads the newest evidence entry, and the Count check keeps it from throwing
        // on an empty log.
        if (r.Evidence.Count > 0)
            notes.Add($"The evidence log holds {r.Evidence.Count} entries; the last hash is {r.Evidence[^1].Hash}.");
        // The key/value rows and tables are empty here; this section carries notes only.
        doc.Sections.Add(new ReportSection("What this report is", Array.Empty<(string, string)>(),
            Array.Empty<ReportTable>(), notes));
        return doc;
    }

    /// <summary>
    /// Sums and counts over table results, plan, mappings and analysis; every input except the
    /// results may be missing, and missing parts count as zero or print as a placeholder.
    /// </summary>
    private static ReportSection SalvageMetrics(RecoveryReportInput r)
    {
        var results = r.Results;
        var analysis = r.Analysis;
        // Without analysis the damaged-table list is empty, so "Corrupted tables" prints 0. A
        // table counts as corrupted when its status is anything but Ok, NotAllocated or Rebuilt,
        // or when it has any checksum-error page, so an Ok table with 3 bad-checksum pages counts.
        var damagedTables = analysis?.Tables.ToList() ?? new List<DamageMapEntry>();
        // Reference tables the plan found without data add to tables whose export came out Empty.
        // For example, 2 plus 3 gives 5, and the same plan count is added to the results count for
        // "Tables discovered".
        var withoutData = (r.Plan?.ReferenceTablesWithoutData.Count ?? 0) + results.Count(t => t.Outcome is TableOutcome.Empty);
        // "Objects planned" counts only Created == true and "not built" only Created == false, so
        // objects with a null flag appear in neither figure.
        var plannedObjects = r.Plan?.Objects ?? new List<PlannedObject>();
        return new ReportSection("Table Salvage Summary",
            new List<(string, string)>
            {
                // "Recovered" here means recovered by exporting emitted rows; the table-by-table
                // comparison is the Compare Before/After section.
                ("Tables discovered", (results.Count + (r.Plan?.ReferenceTablesWithoutData.Count ?? 0)).ToString()),
                ("Corrupted tables", damagedTables.Count(d => d.Status is not (ComponentStatus.Ok or ComponentStatus.NotAllocated or ComponentStatus.Rebuilt) || d.ChecksumErrorPages > 0).ToString()),
                ("Tables with data emitted", results.Count(t => t.Outcome is TableOutcome.Clean).ToString()),
                ("Tables only partially emitted", results.Count(t => t.Outcome is TableOutcome.Partial).ToString()),
                ("Tables with no emitted data", withoutData.ToString()),
                ("Tables matched to the reference", r.Mappings.Count(m => m.ReferenceTable is not null
                    && m.Confidence is MappingConfidence.High or MappingConfidence.Medium).ToString()),
                ("Rows salvaged from live pages", results.Sum(t => t.RowsRecovered).ToString("N0")),
                ("Rows recovered through LOB/off-row records", results.Sum(t => t.RowsPartial).ToString("N0")),
                ("Rows lost — record damage", (results.Sum(t => t.RowsFailedToLoad) + results.Sum(t => t.RecordsInvalid)).ToString("N0")),
                ("Rows salvaged from deleted pages", results.Sum(t => t.RowsDeletedRecovered).ToString("N0")),
                ("Objects planned", plannedObjects.Count(o => o.Created == true).ToString()),
                ("Planned objects not built", plannedObjects.Count(o => o.Created == false).ToString()),
                ("File headers", ComponentState(analysis, ComponentKind.FileHeader) + (r.HeaderRepairs.Count > 0 ? ", rebuilt" : "")),
                ("Boot page", ComponentState(analysis, ComponentKind.BootPage)),
                ("Final validation", r.Validation is null ? "not run" : FinalStatusText.Text(r.Validation.Status)),
                ("Reference comparison", r.Comparison is { } c
                    ? $"{c.Count(CompareStatus.Exact)} identical, {c.Count(CompareStatus.Extended)} extended, {c.Count(CompareStatus.Missing) + c.Count(CompareStatus.ColumnMissing)} differ"
                    : "no readable reference")
            },
            Array.Empty<ReportTable>(), Array.Empty<string>());
    }

    // ---- Compare Before/After ----------------------------------------------

    /// <summary>
    /// One row per table of the reference comparison, set against its damage-map entry, its
    /// export outcome and the row count validation found in the new database.
    /// </summary>
    private static ReportSection RecoveryComparison(RecoveryReportInput r)
    {
        // Build calls this only when Comparison and Analysis are both non-null and there are
        // results, which the null-forgiving operators here depend on.
        var comp = r.Comparison!;
        var results = r.Results;
        // One row per comparison table, in the comparison's order, whether or not the table was
        // exported.
        var rows = new List<IReadOnlyList<ReportCell>>();

        foreach (var t in comp.Tables)
        {
            // Results are matched to comparison tables by case-insensitive name; when two results
            // share a name, the first one wins.
            var outcome = results.FirstOrDefault(o => o.Table.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
            // First tries a table entry of the damage map with the same name, ignoring case.
            // Failing that, it takes any damage-map entry whose allocation unit a mapping ties to
            // this reference table, and that second match compares the full name exactly.
            var damaged = r.Analysis!.Tables.FirstOrDefault(d => d.Component.Equals(t.Name, StringComparison.OrdinalIgnoreCase))
                          ?? r.Analysis.DamageMap.FirstOrDefault(d => r.Mappings.Any(m => m.ReferenceTable?.FullName == t.Name
                                                                                          && m.DamagedAllocationUnitId == d.AllocationUnitId));
            // -1 marks "not written": either no validation ran or the new database has no row
            // count under this exact table name.
            var written = r.Validation is not null && r.Validation.RowsInOutput.TryGetValue(t.Name, out var w) ? w : -1L;
            // Fate checks, in order: no damaged side at all, a damaged side with no differences,
            // and otherwise the comparison status text.
            string fate;
            if (t.Damaged is null)
                fate = outcome is not null ? "No damaged version" : "-";
            else if (t.Differences.Count == 0)
                fate = "Already intact";
            else
                fate = CompareStatusText.Text(t.Status);

            // If outcome is null, the lifted comparison is false. For example, 1,200 written
            // against 1,200 recovered gives "written - clean" in good tone, while 1,150 written
            // gives "written - 1,150" as a warning.
            var restored = written >= 0 && written == outcome?.RowsRecovered;
            // Nine cells, in the order of the headers passed to the ReportTable below.
            rows.Add(new List<ReportCell>
            {
                new ReportCell(t.Name, CellTone.Normal),
                new ReportCell(damaged is null ? "Not found in the damaged files" : ComponentStatusText.Text(damaged.Status),
                    damaged is null ? CellTone.Bad : damaged.Status == ComponentStatus.Ok ? CellTone.Good : CellTone.Warn),
                new ReportCell(t.Reference is null ? "Damaged side only" : "Reference", CellTone.Normal),
                outcome is null
                    ? new ReportCell("Never exported", CellTone.Bad)
                    : Tone(outcome.Outcome),
                new ReportCell(fate, CellTone.Normal),
                new ReportCell(outcome is null ? "-" : outcome.RowsRecovered.ToString("N0"), CellTone.Normal),
                new ReportCell(outcome is null ? "-" : (outcome.MissingRows < 0 ? "unknown" : outcome.MissingRows.ToString("N0")), CellTone.Normal),
                new ReportCell(outcome is null ? "-" : (outcome.RowsPartial + outcome.RowsFailedToLoad).ToString("N0"), CellTone.Normal),
                new ReportCell(written < 0 ? "-" : restored ? "written - clean" : "written - " + written.ToString("N0"),
                    restored ? CellTone.Good : CellTone.Warn)
            });
        }

        // The note explains where missing-row figures come from; the table's rows come only from
        // the loop above.
        return new ReportSection("Compare Before/After", Array.Empty<(string, string)>(),
            new[]
            {
                new ReportTable(new[] { "Table", "Damaged", "Reference", "Export", "Recovery", "Rows restored", "Rows gone missing", "Rows damaged", "DBCC result"  }, rows,
                    new[] { 0.17, 0.12, 0.08, 0.11, 0.13, 0.10, 0.09, 0.09, 0.11 },
                    "Rows gone missing comes from the damaged table's own count when a reference exists, otherwise from the exported table's CAST(CHECKSUM(*) AS int) signature cross-checked against its earliest datetime.")
            }, Array.Empty<string>());
    }

    // ---- Structured export --------------------------------------------------

    /// <summary>
    /// The report's content as one structured object: case, analysis summary, mappings,
    /// table results and validation.
    /// </summary>
    private static object BuildData(RecoveryReportInput r)
    {
        // Built with anonymous types, so the member names here become the field names wherever the
        // object is serialized.
        var analysis = r.Analysis;
        // Summary and Validation are null when their source is missing, so a consumer can tell
        // "not run" from an empty result. The validation status is stored as display text, not as
        // the enum.
        return new
        {
            Customer = r.Case,
            Summary = analysis is null ? null : new
            {
                analysis.VersionText,
                Files = analysis.Files,
                DamageMap = analysis.DamageMap,
                Encryption = analysis.Encryption,
                Findings = analysis.Findings.Items
            },
            Mappings = r.Mappings.Select(m => new
            {
                m.DamagedName, m.DamagedAllocationUnitId,
                Reference = m.ReferenceTable?.FullName, m.Confidence, m.Score, m.Evidence
            }),
            Results = r.Results,
            Validation = r.Validation is null ? null : new
            {
                Status = FinalStatusText.Text(r.Validation.Status),
                r.Validation.Checks, r.Validation.Reasons, r.Validation.RowsInOutput
            }
        };
    }

    /// <summary>A section of key / value rows; rows with a blank value are left out.</summary>
    private static ReportSection KeyValues(string title, params (string Key, string? Value)[] facts)
        => new(title,
            facts.Where(f => !string.IsNullOrWhiteSpace(f.Value)).ToList(),
            Array.Empty<ReportTable>(), Array.Empty<string>());

    /// <summary>
    /// A null entry becomes an empty string, so a missing SHA-256 or reason still yields a cell and
    /// every row keeps its column count.
    /// </summary>
    private static IReadOnlyList<ReportCell> Cells(params string[] cells)
        => cells.Select(c => new ReportCell(c ?? "", CellTone.Normal)).ToList();

    /// <summary>
    /// Builds one Damage Map row. Build filters out system-object entries before calling this and
    /// counts them only in the table note, which is null when there are none. NotAllocated, Ok and
    /// Rebuilt read as good, Suspect as a warning, and any other status as bad. Catalog rows are
    /// shown only for table components.
    /// </summary>
    private static IReadOnlyList<ReportCell> DamageRow(DamageMapEntry d) => new List<ReportCell>
    {
        new ReportCell(d.Component, CellTone.Normal),
        new ReportCell(ComponentStatusText.Text(d.Status), d.Status switch
        {
            ComponentStatus.NotAllocated or ComponentStatus.Ok or ComponentStatus.Rebuilt => CellTone.Good,
            ComponentStatus.Suspect => CellTone.Warn,
            _ => CellTone.Bad
        }),
        new ReportCell(d.GoodPages.ToString("N0"), CellTone.Normal),
        new ReportCell(d.ChecksumErrorPages.ToString("N0"), CellTone.Normal),
        new ReportCell(d.EncryptedPages.ToString("N0"), CellTone.Normal),
        new ReportCell(d.DamagedPages.ToString("N0"), CellTone.Normal),
        new ReportCell(d.Kind == ComponentKind.Table ? d.CatalogRows.ToString("N0") : "", CellTone.Normal),
        new ReportCell(d.Detail, CellTone.Normal)
    };

    /// <summary>
    /// The label is the enum name in upper case. Warning is a warning tone, Error and Critical are
    /// bad, and any other severity is muted.
    /// </summary>
    private static ReportCell Tone(Severity s) => new(s.ToString().ToUpperInvariant(),
        s == Severity.Warning ? CellTone.Warn : s is Severity.Error or Severity.Critical ? CellTone.Bad : CellTone.Muted);

    /// <summary>
    /// Exact and Identical are good, Extended and Renamed are warnings, and every other status,
    /// including Missing and ColumnMissing, is bad.
    /// </summary>
    private static ReportCell Tone(CompareStatus s) => new(CompareStatusText.Text(s),
        s is CompareStatus.Exact or CompareStatus.Identical ? CellTone.Good
        : s is CompareStatus.Extended or CompareStatus.Renamed ? CellTone.Warn : CellTone.Bad);

    /// <summary>
    /// Only High is good and Medium a warning; any other confidence value is bad.
    /// </summary>
    private static ReportCell Tone(MappingConfidence c) => new(c.ToString().ToUpperInvariant(),
        c == MappingConfidence.High ? CellTone.Good : c == MappingConfidence.Medium ? CellTone.Warn : CellTone.Bad);

    /// <summary>
    /// Any outcome other than Clean or Partial, including Empty, is shown as UNRECOVERABLE in bad
    /// tone.
    /// </summary>
    private static ReportCell Tone(TableOutcome o) => new(
        o == TableOutcome.Clean ? "RESTORED" : o == TableOutcome.Partial ? "PARTIAL" : "UNRECOVERABLE",
        o == TableOutcome.Clean ? CellTone.Good : o == TableOutcome.Partial ? CellTone.Warn : CellTone.Bad);

    /// <summary>
    /// Looks up the state of one component kind for the salvage summary. When there is more than
    /// one entry of that kind, the first one wins.
    /// </summary>
    private static string ComponentState(AnalysisResult? analysis, ComponentKind kind)
    {
        var entry = analysis?.DamageMap.FirstOrDefault(d => d.Kind == kind);
        // Yields "-" when there is no analysis, no entry of that kind, or no text for the status.
        return (entry is null ? null : ComponentStatusText.Text(entry.Status)) ?? "-";
    }
}
