/*
 * Shows one page of the open database as a header table, a slot table and a verdict string, and
 * can hand the page to the hex view. Each command ends in Show, which parses the FileId and
 * PageNumber text, reads the page bytes and passes them to PageInspector. Show then clears and
 * refills the Header and Slots collections, so each run replaces the previous page's rows.
 */
using LorreVex.Engine;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;

namespace LorreVex.UI.ViewModels;
// Page analyzer: lifts one page's 8192 bytes apart, reads the header, proves
// or exposes the checksum, walks the slot array, and calls the page.

/// <summary>Reads one page of the loaded database and lays it bare.</summary>
public sealed class PageAnalyzerViewModel : PageViewModel
{
    private const int PageSize = Page.Size;

    public PageAnalyzerViewModel(ShellViewModel shell) : base(shell)
    {
        // Show reports bad input by throwing, and every command reaches it through GuardSync with
        // the label "Page".
        ShowCommand = new RelayCommand(() => GuardSync("Page", Show));
        // Text that does not parse restarts at page 0, and "7" becomes "8". The change is raised
        // before Show runs, so the bound field already shows the new number.
        NextCommand = new RelayCommand(() => { PageNumber = (long.TryParse(PageNumber, out var n) ? n + 1 : 0).ToString(); OnPropertyChanged(nameof(PageNumber)); GuardSync("Page", Show); });
        // The page number is clamped at zero, so "0" gives max(0, -1) = 0 and stays on page 0.
        PrevCommand = new RelayCommand(() => { PageNumber = Math.Max(0L, long.TryParse(PageNumber, out var n) ? n - 1 : 0).ToString(); OnPropertyChanged(nameof(PageNumber)); GuardSync("Page", Show); });
        HexCommand = new RelayCommand(() => {
            var hex = Shell.Page<HexViewModel>(ShellViewModel.HexPage);
            // The hex view's offset is the page's byte start: page 3 gives 3 * PageSize, and
            // unparsable text gives 0.
            hex.Offset = ((long.TryParse(PageNumber, out var pn) ? pn : 0) * PageSize).ToString();
            hex.FileId = FileId;
            Shell.Navigate(ShellViewModel.HexPage);
            // The load runs only after the offset, file and navigation are set, so it reads the
            // chosen page.
            hex.LoadCommand.Execute(null);
        });
    }

    public RelayCommand ShowCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand PrevCommand { get; }
    public RelayCommand HexCommand { get; }

    public string FileId { get; set; } = "1";
    public string PageNumber { get; set; } = "0";

    /// <summary>The page's decoded facts, field by field.</summary>
    public System.Collections.ObjectModel.ObservableCollection<FieldRow> Header { get; } = new();

    /// <summary>The slot directory, in directory order.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SlotRow> Slots { get; } = new();

    /// <summary>The plain-English verdict on this page.</summary>
    public string Verdict { get; private set; } = "";

    private void Show()
    {
        // A loaded database is required, and so is text in both fields that parses as a number.
        if (Session.Database is not { } db)
            throw new InvalidOperationException("Open a writable database first.");
        if (!int.TryParse(FileId, out var fileId) || !long.TryParse(PageNumber, out var pageNumber))
            throw new FormatException("File and page must be numbers.");

        var file = db.FileById(fileId) ??
                   throw new InvalidOperationException($"There is no file {fileId} in this database.");
        var page = new byte[PageSize];
        // TryReadPage returning false is reported as a page past the end of the file.
        if (!file.Source.TryReadPage(pageNumber, page))
            throw new InvalidOperationException($"Page {pageNumber} lies past the end of the file.");

        var inspection = PageInspector.Inspect(page, pageNumber, fileId);
        Header.Clear();
        Slots.Clear();
        Verdict = $"{inspection.State}" + (inspection.Detail is not null ? $" — {inspection.Detail}" : "");

        // Values are formatted with the invariant culture, and a null value becomes an empty cell.
        void Add(string name, object? value) => Header.Add(
            new FieldRow(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        // The byte offset is pageNumber * PageSize in hex, padded to at least four digits.
        Add("Page", $"file {fileId}, page {pageNumber}, at 0x{pageNumber * PageSize:X4}");
        Add("Assessment", Verdict);

        if (inspection.HasUsableHeader)
        {
            var header = inspection.Header!;
            Add("Page type", $"{(byte)header.Type} ({PageHeader.Describe(header.Type)})");
            Add("Page id", header.Id);
            Add("Object", header.ObjectId);
            Add("Index", header.IndexId);
            Add("Allocation unit", header.AllocationUnitId);
            // The owner is the first analysed object with the same allocation unit. It falls back
            // to that object's role, or to "unknown" when no analysis exists or nothing matches.
            ObjectSummary? summary = Session.Analysis?.Objects.FirstOrDefault(o => o.AllocationUnitId == header.AllocationUnitId);
            Add("Owner", summary?.Table?.FullName ?? summary?.Role ?? "unknown");
            Add("Index level", header.Level);
            Add("Neighbours", $"{header.PrevPage} / {header.NextPage}");
            Add("Slots", header.SlotCount);
            Add("Free space", $"{header.FreeCount} / {header.FreeData}");
            Add("Ghost records", header.GhostRecordCount);
            Add("Last log record", header.Lsn);
            // The label prefers the checksum over torn bits when both flags are set.
            Add("Flags", $"0x{header.FlagBits:X4} ({(header.HasChecksum ? "checksum" : header.HasTornBits ? "torn-bits" : "neither")})");
            // The stored value is shown beside a checksum freshly computed from the bytes, so a
            // mismatch is visible.
            Add("Stored protection", $"0x{header.TornBits:X8} / 0x{PageInspector.ComputeChecksum(page):X8}");
        }
        else
        {
            // Without a usable header, only the byte entropy is shown.
            Add("Template", $"{inspection.Entropy:F2} bits/byte");
        }

        var alloc = new AllocationIndex(db);
        // A null result from Pfs means no PFS page covers this page.
        Add("PFS coverage", alloc.Pfs(new PageId(fileId, pageNumber))?.ToString() ?? "outside the covered range");

        if (inspection.HasUsableHeader && inspection.Header!.Type is PageType.Data or PageType.Index or PageType.TextMix or PageType.TextTree)
        {
            // Record parsing is bounded by FreeData and by the two bytes each slot takes: 10 slots
            // leave PageSize - 20.
            int usable = Math.Min(inspection.Header.FreeData, PageSize - 2 * inspection.Header.SlotCount);
            // The 2000-slot cap bounds the loop when a damaged header claims a huge slot count.
            for (int slot = 0; slot < inspection.Header.SlotCount && slot < 2000; slot++)
            {
                int offset = SlotArray.Offset(page, slot);
                // Offset 0 marks a deleted slot and is never parsed. A non-zero offset that fails
                // to parse shows as "unparsed".
                ParsedRecord? record = offset == 0 ? null : RecordReader.TryParse(page, offset, usable);
                Slots.Add(new SlotRow(
                    slot.ToString(),
                    offset != 0 ? $"0x{offset:X4}" : "deleted",
                    record?.Length.ToString() ?? "",
                    record?.Kind.ToString() ?? (offset == 0 ? "" : "unparsed"),
                    record is not null ? $"{record.ColumnCount} ({record.VarCount} variable)" : "",
                    record is not null
                        ? $"fixed {record.FixedEnd}" + (record.BackPointer is { } bp ? $", back-pointer {bp}" : "")
                        : ""));
            }
        }

        OnPropertyChanged("RawTail");
    }
}
