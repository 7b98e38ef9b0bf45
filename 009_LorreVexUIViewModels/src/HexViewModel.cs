/*
 * Hex viewer for the pages of the open database, working on the file picked by FileId. Load reads
 * one page-sized window at the typed offset, splits it into 16-byte HexLine rows and can mark rows
 * that differ from the reference database. SearchAsync scans forward from just after Offset, and
 * on a hit moves Offset there and calls Load. SaveSelection copies a byte range to a file of the
 * user's choice. Patch writes edited bytes into one page of the working copy, after a license
 * check and a confirmation.
 */
using System.Collections.ObjectModel;

namespace LorreVex.UI.ViewModels;

/// <summary>Hex-Inspektor mit Suche, Referenzvergleich und gepruefter Korrektur.</summary>
public sealed class HexViewModel : PageViewModel
{
    /// <summary>
    /// One view and one Next/Prev step cover exactly one engine page, so the page number shown is
    /// offset / Window.
    /// </summary>
    public const int Window = LorreVex.Engine.Pages.Page.Size;

    public RelayCommand LoadCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand PrevCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand PatchCommand { get; }

    public HexViewModel(ShellViewModel shell) : base(shell)
    {
        LoadCommand = new RelayCommand(() => GuardSync(D.Generic, Load));
        NextCommand = new RelayCommand(() => { Offset = (Parse(Offset) + Window).ToString(); OnPropertyChanged(nameof(Offset)); GuardSync(D.Generic, Load); });
        PrevCommand = new RelayCommand(() => { Offset = Math.Max(0, Parse(Offset) - Window).ToString(); OnPropertyChanged(nameof(Offset)); GuardSync(D.Generic, Load); });
        SearchCommand = new AsyncRelayCommand(() => Guard(D.Search, SearchAsync));
        SaveCommand = new RelayCommand(() => GuardSync(D.SaveRegion, SaveSelection));
        PatchCommand = new RelayCommand(() => GuardSync(D.Patch, Patch));
    }

    public string FileId { get; set; } = I.TextLiterals.One;
    public string Offset { get; set; } = I.TextLiterals.Zero;
    public string SearchText { get; set; } = I.TextLiterals.Empty;
    public bool CompareWithReference { get; set; }
    public string SelectionStart { get; set; } = I.TextLiterals.Empty;
    public string SelectionLength { get; set; } = I.TextLiterals.Empty;
    public string PatchOffset { get; set; } = I.TextLiterals.Empty;
    public string PatchHex { get; set; } = I.TextLiterals.Empty;

    public ObservableCollection<HexLine> Lines { get; } = new();

    /// <summary>
    /// Text that starts with I.TextLiterals.X00 has its first two characters cut off and the rest
    /// is parsed as hex, which throws if it is not valid hex. Any other text is read as decimal,
    /// and text that does not parse gives 0.
    /// </summary>
    private static long Parse(string text) =>
        text.Trim().StartsWith(I.TextLiterals.X00, StringComparison.OrdinalIgnoreCase) ? long.Parse(text.Trim()[2..], System.Globalization.NumberStyles.HexNumber) :
        (long.TryParse(text.Trim(), out var value) ? value : 0);

    /// <summary>
    /// An unparsable FileId counts as 1. An id that matches no file falls back to the first data
    /// file, so a view is shown even for a wrong id.
    /// </summary>
    private LorreVex.Storage.IPageSource Source()
    {
        var database = Session.Database ?? throw new InvalidOperationException(I.TextLiterals.NoDatabase);
        var id = int.TryParse(FileId, out var parsed) ? parsed : 1;
        return database.FileById(id)?.Source ?? database.DataFiles.First().Source;
    }

    public void Load()
    {
        var source = Source();
        // Rounds down to a row boundary, for example 37 becomes 32, so each row's address is a
        // multiple of 16.
        var offset = Parse(Offset) / 16 * 16;
        var actual = new byte[Window];
        // read can be less than Window near the end of the file. The loops below stop at read, so
        // the last row may be short.
        var read = source.ReadBytes(offset, actual);

        byte[]? reference = null;
        if (CompareWithReference &&
            Session.ReferenceDatabase?.FileById(int.TryParse(FileId, out var fileId) ? fileId : 1) is { } referenceFile)
        {
            // The reference is read at the same offset. Bytes it does not supply stay zero and are
            // compared as zero.
            reference = new byte[Window];
            referenceFile.Source.ReadBytes(offset, reference);
        }

        Lines.Clear();
        for (var pos = 0; pos < read; pos += 16)
        {
            var hex = new System.Text.StringBuilder();
            var text = new System.Text.StringBuilder();
            var differs = false;
            for (var k = 0; k < 16 && pos + k < read; k++)
            {
                var value = actual[pos + k];
                // The extra space after the eighth byte splits each row into two groups of eight.
                hex.Append(value.ToString(I.TextLiterals.X02)).Append(k == 7 ? I.TextLiterals.Space + I.TextLiterals.Space : I.TextLiterals.Space);
                // Only printable ASCII from 32 to 126 is shown as a character. Every other byte
                // appears as '.'.
                text.Append(value is >= 32 and < 127 ? (char)value : '.');
                if (reference is not null && reference[pos + k] != value) differs = true;
            }

            Lines.Add(new HexLine($"{offset + pos:X8}", hex.ToString(), text.ToString(), differs));
        }

        var differences = reference is null
            ? I.TextLiterals.Empty
            : $"{I.TextLiterals.DifferencesPrefix}{Lines.Count(line => line.Differs)}{I.TextLiterals.DifferencesSuffix}";
        Status = $"{source.Name} 0x{offset:X} … 0x{offset + read:X} ({offset / Window}{I.TextLiterals.PageSuffix}{differences}{I.TextLiterals.StatusEnd}";
    }

    private async Task SearchAsync()
    {
        var source = Source();
        // A prefixed search is a hex byte pattern with spaces removed. Otherwise the text is
        // searched as UTF-8 bytes.
        var pattern = SearchText.StartsWith(I.TextLiterals.X00, StringComparison.OrdinalIgnoreCase)
            ? Convert.FromHexString(SearchText[2..].Replace(I.TextLiterals.Space, I.TextLiterals.Empty))
            : System.Text.Encoding.UTF8.GetBytes(SearchText);
        // UTF-16 neben UTF-8 — gueltige UTF-16-Varianten werden sonst nicht gefunden.
        var widePattern = SearchText.StartsWith(I.TextLiterals.X00, StringComparison.OrdinalIgnoreCase)
            ? null
            : System.Text.Encoding.Unicode.GetBytes(SearchText);
        // An empty pattern ends the search at once and leaves Status and Offset as they are.
        if (pattern.Length == 0)
        {
            return;
        }

        // Starting one byte past Offset means a repeated search finds the next hit, not the one
        // already shown.
        var start = Parse(Offset) + 1;
        Status = "Suche…";
        const int chunkSize = 1 << 20;
        var found = await Task.Run(() =>
        {
            var chunk = new byte[chunkSize];
            // Each chunk starts 64 bytes before the end of the previous one. A match of up to 64
            // bytes that crosses a chunk border is therefore still found whole in the next chunk.
            for (var position = start; position < source.Length; position += chunkSize - 64)
            {
                var read = source.ReadBytes(position, chunk);
                if (read <= 0) break;
                var span = chunk.AsSpan(0, read);
                var index = span.IndexOf(pattern);
                if (widePattern is not null)
                {
                    var wide = span.IndexOf(widePattern);
                    // When both encodings match in the same chunk, the earlier position wins.
                    if (index < 0 || (wide >= 0 && wide < index)) index = wide;
                }

                if (index >= 0)
                {
                    return position + index;
                }
            }

            return -1L;
        });

        if (found >= 0)
        {
            // Load then rounds this down to 16, so a hit at 0x1234 is shown in the row 0x1230.
            Offset = found.ToString();
            OnPropertyChanged(nameof(Offset));
            Load();
            Status = $"Treffer bei 0x{found:X} (Seite {found / Window})";
        }
        else
        {
            Status = I.TextLiterals.NoMatch;
        }
    }

    private void SaveSelection()
    {
        var offset = Parse(SelectionStart);
        // Length is capped at 1 << 26 bytes. A length that is empty, unparsable or negative turns
        // into the error below.
        var length = Math.Min(Parse(SelectionLength), 1 << 26);
        if (length <= 0)
        {
            throw new InvalidOperationException("Bereich angeben.");
        }

        var target = Session.Ui.PickSaveFile(I.TextLiterals.SaveRegionTitle, I.TextLiterals.BinaryFileFilter, $"{I.TextLiterals.RegionFilePrefix}{offset:X} ({length} B)");
        // A null path means the dialog was cancelled, so nothing is read or written.
        if (target is null)
        {
            return;
        }

        var folderProblem = LorreVex.Core.Safety.PathSafety.ValidateOutputFolder(Path.GetDirectoryName(target), Session.DamagedFiles);
        if (folderProblem is not null)
        {
            throw new InvalidOperationException(folderProblem);
        }

        var buffer = new byte[length];
        var read = Source().ReadBytes(offset, buffer);
        // Only the bytes actually read are written, so a range past the end of the file gives a
        // shorter file.
        File.WriteAllBytes(target, buffer.AsSpan(0, read).ToArray());
        Session.Log.Info(D.Generic, $"{read.ToString(I.TextLiterals.ByteCountFormat)} Byte aus 0x{offset:X} nach {target}");
        Status = $"{read.ToString(I.TextLiterals.ByteCountFormat)} Byte exportiert";
    }

    private void Patch()
    {
        if (!Session.License.Allows(LorreVex.Licensing.Feature.GuidedRepair))
        {
            Session.Ui.Inform(I.TextLiterals.PremiumTitle, LorreVex.Licensing.LicenseManager.Explain(LorreVex.Licensing.Feature.GuidedRepair));
            return;
        }

        var copy = Session.WorkingCopy ?? throw new InvalidOperationException(I.TextLiterals.NoWorkingCopy);
        var offset = Parse(PatchOffset);
        var data = Convert.FromHexString(PatchHex.Replace(I.TextLiterals.Space, I.TextLiterals.Empty));
        var page = offset / Window;
        // The first and last byte must fall in the same page. For example, offset Window - 2 with
        // 3 bytes ends in page 1 while starting in page 0, so it is rejected.
        if ((offset + data.Length - 1) / Window != page)
        {
            throw new InvalidOperationException(I.TextLiterals.PatchCrossesPage);
        }

        // Patches always go to the first working-copy file whose name does not end in the WAL
        // suffix, and PatchOffset is an absolute position inside that file.
        var first = copy.Files.First(file => !file.EndsWith(I.TextLiterals.WalSuffix, StringComparison.OrdinalIgnoreCase));
        var actualBytes = new byte[Window];
        using (var readStream = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            readStream.Position = page * Window;
            readStream.ReadExactly(actualBytes);
        }

        // The untouched copy supplies the old bytes for the confirmation and the log text.
        var updatedBytes = (byte[])actualBytes.Clone();
        data.CopyTo(updatedBytes, offset % Window);
        var header = LorreVex.Engine.Pages.PageHeader.Parse(updatedBytes);
        var rebuild = header.HasChecksum;
        if (rebuild)
        {
            // The checksum is rebuilt after the new bytes are in place, so it covers the patched
            // page.
            LorreVex.Repair.HeaderReconstructor.Finish(updatedBytes);
        }

        var oldHex = Convert.ToHexString(actualBytes.AsSpan((int)(offset % Window), data.Length));

        var confirm = Session.Ui.Confirm(I.TextLiterals.ConfirmPatchTitle,
            $"{I.TextLiterals.ConfirmPatchFile}{Path.GetFileName(first)}{I.TextLiterals.ConfirmPatchPage}{page}{I.TextLiterals.ConfirmPatchOffset}{offset:X}{I.TextLiterals.ConfirmPatchOld}{oldHex}{I.TextLiterals.ConfirmPatchNew}{Convert.ToHexString(data)}{I.TextLiterals.ConfirmPatchChecksum}{(rebuild ? I.TextLiterals.ChecksumRebuilt : I.TextLiterals.Empty)}{I.TextLiterals.ConfirmPatchEnd}");
        if (!confirm)
        {
            return;
        }

        // The whole page is written back, together with the old and new hex for the record.
        copy.WritePage(first, page, updatedBytes,
            $"Feldkorrektur bei 0x{offset:X}: [{oldHex}]→[{Convert.ToHexString(data)}");
        Status = I.TextLiterals.PatchWritten;
    }
}
