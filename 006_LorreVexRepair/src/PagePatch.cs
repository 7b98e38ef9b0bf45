namespace LorreVex.Repair;

/// <summary>대상 파일의 한 페이지를 다시 쓴 기록. 원본 쌍이 함께 남아 Undo가 정확히 되돌린다.</summary>
public sealed record PagePatch(string File, long PageNumber, byte[] Before, byte[] After, string Reason, DateTime AppliedUtc);
