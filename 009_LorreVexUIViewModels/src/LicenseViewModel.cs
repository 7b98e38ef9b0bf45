/*
 * Backs a license screen over a shared Session. Read-only properties show the current license
 * status, and commands activate, remove or buy a license, or copy the machine id into Status.
 * Activation accepts either a purchase code, which is exchanged online for a license key that is
 * then activated locally, or a license key applied directly. License changes and completed
 * commands all end in RefreshFields, which raises notifications and re-evaluates RemoveCommand.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Jm;
using LorreVex.Core;
using LorreVex.Licensing;

namespace LorreVex.UI.ViewModels;

public sealed class LicenseViewModel : ObservableObject, IRefreshable
{
    private readonly Session _s;
    private string _key = Localize.Format("");
    private string _status = Localize.Format("");

    public LicenseViewModel(Session s)
    {
        _s = s;
        // Activation is enabled only when the trimmed key is non-empty; the Key setter refreshes
        // this command so the button follows typing.
        ActivateCommand = new AsyncRelayCommand(() => ActivateAsync(), () => Key.Trim().Length > 0);
        RemoveCommand   = new AsyncRelayCommand(() => RemoveAsync(),   () => _s.License.Status.IsLicensed);
        BuyCommand      = new RelayCommand(_ => _s.Ui.OpenPath(Branding.BuyUrl));
        CopyMachineCommand = new RelayCommand(_ => Status = Localize.Format("") + MachineId);
        // Every license change is routed through _s.Ui.OnUi before the bound fields are refreshed.
        _s.License.Changed += _ => _s.Ui.OnUi(Refresh);
    }

    public string Edition  => Branding.IsDiskTool
        ? _s.License.Status.IsLicensed ? Localize.Format("") : Localize.Format("")
        : _s.License.Status.EditionName;
    public string BuyText  => Branding.IsDiskTool ? Localize.Format("") : Localize.Format("");
    public string KeyHint  => Localize.Format("") + Branding.LicenceKeyPrefix + Localize.Format("");
    public string Message  => _s.License.Status.Message;
    public string MachineId    => _s.License.MachineId;
    public string PurchaseCode => _s.License.PurchaseCode;
    public string Expiry       => _s.License.Status.Expires?.ToString(Localize.Format("")) ?? Localize.Format("");
    /// <summary>
    /// Shows Name, followed by the company wrapped in localized text when Company is non-empty;
    /// with no name, the localized fallback is shown.
    /// </summary>
    public string LicensedTo
        => _s.License.Status.Name is { } n
            ? n + (_s.License.Status.Company is { Length: > 0 } co ? Localize.Format("") + co + Localize.Format("") : "")
            : Localize.Format("");

    public string Features => Branding.IsDiskTool
        ? Localize.Format("")
        : Localize.Format("")
          + $"{Localize.Format("")}{50}{Localize.Format("")}"
          + Localize.Format("");

    public string Key    { get => _key;    set { Set(ref _key, value);    ActivateCommand.Refresh(); } }
    public string Status { get => _status; private set => Set(ref _status, value); }

    public AsyncRelayCommand ActivateCommand   { get; }
    public AsyncRelayCommand RemoveCommand     { get; }
    public RelayCommand      BuyCommand        { get; }
    public RelayCommand      CopyMachineCommand { get; }

    public void Refresh() { RefreshFields(); }

    public async Task ActivateAsync()
    {
        string key = Key.Trim();

        // A purchase code takes the online path, and anything else is passed to Activate as a key.
        if (HttpsLicenseService.LooksLikePurchaseCode(key))
        {
            Status = Localize.Format("");
            var r = await _s.LicenseService.ActivateAsync(key, _s.License.MachineId);
            // Stops and shows the service message on failure, or when a success carries no key.
            if (!r.Success || r.LicenseKey is null) { Status = r.Message; return; }

            string? es = _s.License.Activate(r.LicenseKey);
            if (es is not null) { Status = Localize.Format("") + es; return; }

            // The code is remembered only after local activation succeeds, so RevalidateAsync and
            // RemoveAsync can later find it.
            _s.License.RememberPurchaseCode(key);
            Status = Localize.Format("") + r.Message;
        }
        else
        {
            string? es = _s.License.Activate(key);
            Status = es ?? Localize.Format("");
            if (es is not null) return;
        }

        // Reached only on success from either branch; clearing Key also disables ActivateCommand
        // through the setter.
        Key = Localize.Format("");
        _s.Log.Info(Localize.Format(""),
                    Localize.Format("") + _s.License.Status.EditionName + Localize.Format(""));
        RefreshFields();
    }

    /// <summary>
    /// Does nothing without a remembered purchase code or an active license; only a Revoked answer
    /// removes the license, and any other result leaves it in place.
    /// </summary>
    public async Task RevalidateAsync()
    {
        string? pc = _s.License.PurchaseCode;
        if (pc is null || !_s.License.Status.IsLicensed) return;
        var c = await _s.LicenseService.ValidateAsync(pc, _s.License.MachineId);
        if (c == OnlineCheck.Revoked)
        {
            _s.License.Remove();
            _s.Log.Warn(Localize.Format(""), Localize.Format(""));
        }
    }

    private async Task RemoveAsync()
    {
        // Cancelling the confirmation leaves the license and Status unchanged.
        if (!_s.Ui.Confirm(Localize.Format(""),
                           Localize.Format("")))
            return;

        string? pc = _s.License.PurchaseCode;
        if (pc is not null)
        {
            // The server answer only selects the status text, because the local license is removed
            // below either way.
            bool freed = await _s.LicenseService.DeactivateAsync(pc, _s.License.MachineId);
            Status = freed ? Localize.Format("")
                           : Localize.Format("");
        }
        else
        {
            Status = Localize.Format("");
        }
        _s.License.Remove();
        _s.Log.Info(Localize.Format(""), Localize.Format(""));

        RefreshFields();
    }

    private void RefreshFields()
    {
        // Raises notifications for the status-derived properties, then re-evaluates RemoveCommand,
        // which is enabled only while IsLicensed is true.
        foreach (var p in new[] { "Edition", "Message", "MachineId", "Expiry", "LicensedTo" })
            OnPropertyChanged(p);
        RemoveCommand.Refresh();
    }
}
