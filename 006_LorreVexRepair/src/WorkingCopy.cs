using LorreVex.Core;
using LorreVex.Core.Safety;
using LorreVex.Engine.Pages;

namespace LorreVex.Repair;

/// <summary>
/// 원본은 **절대 파일을 열어 쓰지 않고**(해시 대조만), 손상된 페이지는 작업본에만 적용된다.
/// 패치는 되돌림 목록에 쌓이고, 덮어쓰기 전 페이지가 함께 보관되므로 Undo로 원복할 수 있다.
/// </summary>
public sealed class WorkingCopy
{
    private readonly EvidenceLog? _log;

    public string Folder { get; }
    public List<string> Files { get; } = [];
    public List<PagePatch> Patches { get; } = [];
    public IReadOnlyCollection<string> ProtectedOriginals { get; }

    private WorkingCopy(string folder, IEnumerable<string> originals, EvidenceLog? log)
    {
        Folder = folder;
        // Full paths are stored once so WritePage can compare them directly.
        ProtectedOriginals = originals.Select(Path.GetFullPath).ToList();
        _log = log;
    }

    /// <summary>원본 → 읽기 공유 스트림으로 복사 + SHA-256 재대조. 원본은 어떤 분기로도 쓰이지 않는다.</summary>
    public static WorkingCopy Create(IEnumerable<string> originals, string folder, EvidenceLog? log = null, IProgress<WorkProgress>? progress = null, CancellationToken ct = default)
    {
        var originalList = originals.ToList();
        var rejection = PathSafety.ValidateOutputFolder(folder, originalList);
        if (rejection is not null) throw new InvalidOperationException(rejection);
        Directory.CreateDirectory(folder);
        var copy = new WorkingCopy(folder, originalList, log);
        foreach (var original in originalList)
        {
            // UniquePath gives each copy its own name, so two originals with the same file name do
            // not collide in one folder.
            var dest = PathSafety.UniquePath(Path.Combine(folder, Path.GetFileName(original)));
            var srcHash = CopyHashing(original, dest, progress, ct);
            var dstHash = FileHashing.Sha256(dest);
            if (new FileInfo(dest).Length > 0 && srcHash != dstHash) throw new IOException($"작업본 해시 불일치: {Path.GetFileName(original)}");
            copy.Files.Add(dest);
            log?.Info("정비", $"작업본 생성·해시 대조 {Path.GetFileName(original)} → {dest} sha256={srcHash}");
        }
        return copy;
    }

    /// <summary>이전 세션 작업본(사용자 명시적 선택)에 패치 이력을 이어서 연다.</summary>
    public static WorkingCopy Open(string folder, IEnumerable<string> files, IEnumerable<string> originals, EvidenceLog? log = null)
    {
        var copy = new WorkingCopy(folder, originals, log);
        copy.Files.AddRange(files);
        return copy;
    }

    /// <summary>원본을 읽기 전용으로 열어 작업본을 쓰면서 SHA-256을 동시에 누적 — hash-on-write(단일 패스).</summary>
    private static string CopyHashing(string original, string dest, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        // Read access only, with ReadWrite sharing, so an original that another process holds open
        // can still be copied without this code writing to it.
        using var src = new FileStream(original, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        // CreateNew fails if the file already exists, so a copy never overwrites an existing file.
        using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
        return FileHashing.CopyAndHash(src, dst, $"작업본 생성 중… {Path.GetFileName(original)}", progress, ct);
    }

    /// <summary>
    /// 작업본 1페이지를 제자리에서 다시 쓰고 디스크까지 플러시한다.
    /// 원래 페이지를 되돌림 항목에 보관해 Undo 로 정확히 원복.
    /// </summary>
    public PagePatch WritePage(string file, long pageNumber, byte[] page, string reason)
    {
        var target = Path.GetFullPath(file);
        // The path is normalized first, so a relative or differently spelled path cannot reach an
        // original. The target must also be inside the working folder.
        if (ProtectedOriginals.Any(o => o.Equals(target, StringComparison.OrdinalIgnoreCase)) || !PathSafety.IsInside(target, Folder))
            throw new InvalidOperationException("원본 파일은 수정할 수 없습니다 — 작업본만 허용됩니다.");
        // Only whole 8192-byte pages are accepted, matching the offset arithmetic.
        if (page.Length != Page.Size) throw new ArgumentException("페이지는 정확히 8KB여야 합니다.");
        var before = new byte[Page.Size];
        using var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        // Position is set again before the write because ReadExactly moved it 8192 bytes past the
        // page start. Page 3 is at offset 24576 for both the read and the write.
        fs.Position = pageNumber * Page.Size; fs.ReadExactly(before);   // 원본(작업본) 페이지
        fs.Position = pageNumber * Page.Size; fs.Write(page);
        // Flush(true) forces the rewrite to disk before the patch is recorded.
        fs.Flush(true);
        // Page bytes are cloned so later changes to the caller's buffer cannot alter the recorded
        // After image.
        var patch = new PagePatch(target, pageNumber, before, (byte[])page.Clone(), reason, DateTime.UtcNow);
        Patches.Add(patch);
        _log?.Warn("정비", $"페이지 {pageNumber} 재기록({Path.GetFileName(target)}) — {reason}");
        return patch;
    }

    /// <summary>패치 하나를 되돌린다(보관된 원래 페이지를 제자리에 다시 쓴다).</summary>
    public void Undo(PagePatch patch)
    {
        using var fs = new FileStream(patch.File, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        fs.Position = patch.PageNumber * Page.Size;
        fs.Write(patch.Before);
        // Records compare byte arrays by reference, so this removes only a patch whose Before and
        // After are the same instances, such as one returned by WritePage.
        Patches.Remove(patch);
        _log?.Info("정비", $"패치 되돌림 페이지 {patch.PageNumber} ({Path.GetFileName(patch.File)})");
    }
}
