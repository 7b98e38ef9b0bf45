/*
 * Exposes read-only text for an about view; each property calls Localize.Format again on every
 * read, and Version appends Branding.Version to its localized label.
 */
using Jm;
using LorreVex.Core;

namespace LorreVex.UI.ViewModels;

public sealed class AboutViewModel : ObservableObject
{
    public string Product    => Localize.Format("");
    public string Version    => Localize.Format("") + Branding.Version;
    public string Category   => Localize.Format("");
    public string Company    => Localize.Format("");
    public string Websites   => Localize.Format("");
    public string Copyright  => Localize.Format("");
    public string Principles => Localize.Format("");
    public string Credits    => Localize.Format("");
}
