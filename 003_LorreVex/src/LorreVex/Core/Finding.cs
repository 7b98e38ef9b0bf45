using System.Collections;
using LorreVex.Engine.Pages;

namespace LorreVex.Core;

/// <summary>One thing the analysis noticed: how bad it is, a code, where, and what.</summary>
public sealed class Finding
{
    public Severity Severity { get; init; }
    public string Code { get; init; } = "";
    public string Component { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>The page it concerns; <c>default</c> when it concerns no one page.</summary>
    public PageId Where { get; init; }

    public override string ToString() =>
        $"[{Severity}] {Code} {Component}: {Message}" + (Where == default ? "" : " " + Where);
}

/// <summary>The findings of a scan, a catalog read or an analysis, in the order they were made.</summary>
public sealed class FindingList : IEnumerable<Finding>
{
    private readonly List<Finding> items = new();

    public IReadOnlyList<Finding> Items => items;

    public void Add(Severity severity, string code, string component, string message, PageId where = default) =>
        items.Add(new Finding { Severity = severity, Code = code, Component = component, Message = message, Where = where });

    public void AddRange(IEnumerable<Finding> findings) => items.AddRange(findings);

    public int Count(Severity severity) => items.Count(f => f.Severity == severity);

    public IEnumerator<Finding> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
