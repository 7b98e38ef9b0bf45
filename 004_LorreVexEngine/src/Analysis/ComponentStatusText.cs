/*
 * Maps each ComponentStatus value to its display text, taken from the gi.he members; any value
 * outside the listed cases falls to one shared default text.
 */
using System.Buffers.Binary;
using LorreVex.Core;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;
using LorreVex.Storage;

namespace LorreVex.Engine.Analysis;

public static class ComponentStatusText
{
    public static string Text(this ComponentStatus s) => s switch
    {
        ComponentStatus.Healthy => gi.he.eX(),
        ComponentStatus.Recoverable => gi.he.ex(),
        ComponentStatus.PartiallyCorrupted => gi.he.eY(),
        ComponentStatus.Damaged => gi.he.ey(),
        ComponentStatus.EncryptedUnreadable => gi.he.eZ(),
        ComponentStatus.Missing => gi.he.ez(),
        ComponentStatus.Empty => gi.he.FA(),
        _ => gi.he.Fa(),
    };
}
