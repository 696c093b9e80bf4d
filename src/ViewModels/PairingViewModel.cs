using System;
using System.Windows;
using DorraVan.Core;
using DorraVan.Services;
using DorraVan.Models;

using System.Linq;
using System.Windows.Threading;

namespace DorraVan.ViewModels;

/// <summary>Emparejar un teléfono: PIN escrito en el móvil u OTP visible en el PC.</summary>
public sealed class PairingViewModel : PageViewModel
{
    public PairingViewModel(ShellViewModel shell) : base(shell)
    {
        SendPinCommand = new AsyncRelayCommand(SendPinAsync, () => CanSendPin);
        GenerateOtpCommand = new AsyncRelayCommand(GenerateOtpAsync, () => CanGenerateOtp);
        CopyLinkCommand = new RelayCommand(CopyLink, () => HasOtp);

        // Pestañas Normal / Uso único (estilo de la app Android: dos modos arriba).
        SelectPinModeCommand = new RelayCommand(() => IsPinMode = true);
        SelectOtpModeCommand = new RelayCommand(() => IsPinMode = false);

        // The timer is created once and reused. GenerateOtpAsync starts it, and returning to the
        // page resumes it while a code is shown; expiry, failure and leaving the page stop it.
        _otpTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        _otpTimer.Tick += (_, _) => UpdateCountdown();
    }

    public override string TitleKey => "Nav.Pairing";
    public override string TourId => "pairing";
    public override string IconKey => "I.Key";

    public AsyncRelayCommand SendPinCommand { get; }
    public AsyncRelayCommand GenerateOtpCommand { get; }
    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand SelectPinModeCommand { get; }
    public RelayCommand SelectOtpModeCommand { get; }

    // ---------------- Pestaña activa (PIN u OTP) ----------------
    private bool _isPinMode = true;
    /// <summary>true = Normal (el móvil envía un PIN), false = Uso único (PC muestra un OTP).</summary>
    public bool IsPinMode
    {
        get => _isPinMode;
        set
        {
            // Set returns false when the value is unchanged, so IsOtpMode is raised only on a real
            // change.
            if (!Set(ref _isPinMode, value)) return;
            Raise(nameof(IsOtpMode));
        }
    }

    /// <summary>true = modo OTP (uso único); inverso/alias de <see cref="IsPinMode"/>.</summary>
    public bool IsOtpMode { get => !IsPinMode; set => IsPinMode = !value; }

    private bool _isOneTimePairing;
    /// <summary>Conmutador "Es de uso único": tras emparejar, el vínculo queda revocado.</summary>
    public bool IsOneTimePairing
    {
        get => _isOneTimePairing;
        set
        {
            // IsNormalPairing and PairingTypeHint both derive from this field, so both must be
            // re-raised on every change.
            if (!Set(ref _isOneTimePairing, value)) return;
            Raise(nameof(IsNormalPairing));
            Raise(nameof(PairingTypeHint));
        }
    }

    /// <summary>Nombre canónico de la propiedad en la API en inglés (<c>IsNormalPairing</c>; set = !IsOneTimePairing).</summary>
    public bool IsNormalPairing { get => !IsOneTimePairing; set => IsOneTimePairing = !value; }

    public string PairingTypeHint => Loc.T(IsOneTimePairing ? "Pair.Hint.OneTime" : "Pair.Hint.Normal");
    /// <summary>
    /// The hint text comes from Loc, so it is re-raised when the language changes even though the
    /// toggle did not.
    /// </summary>
    protected override void OnLanguageChanged() { base.OnLanguageChanged(); Raise(nameof(PairingTypeHint)); }

    /// <summary>Marca en el guard la próxima conexión como de un solo uso (idempotente, re-llamable).</summary>
    private void PrepareOneTime(string name, TimeSpan window)
    {
        // This is called again on every attempt. When the toggle is off, it clears any mark left
        // by an earlier one-time attempt.
        if (IsOneTimePairing)
            Shell.Guard.ExpectOneTimePairing(name, Shell.Devices.Devices.Select(d => d.Uuid), window);
        else
            Shell.Guard.CancelOneTimePairing();
    }

    // ---------------- PIN ----------------
    private string _pin = "";
    /// <summary>PIN de 4-8 dígitos que escribe el usuario y se envía al móvil (sólo dígitos, máx. 8).</summary>
    public string Pin
    {
        get => _pin;
        set
        {
            // Sólo dígitos y máximo 8 (mismas reglas que el PIN de 8 dígitos del móvil).
            var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
            // Anything past eight digits is cut off, never rejected, so the field cannot hold more
            // than eight.
            if (digits.Length > 8) digits = digits[..8];
            Set(ref _pin, digits);
        }
    }

    private string _pinDeviceName = "";
    /// <summary>Nombre del móvil que aparece en su lista (vacío = "PC del administrador").</summary>
    public string PinDeviceName { get => _pinDeviceName; set => Set(ref _pinDeviceName, value); }

    /// <summary>
    /// Four digits is the minimum; Pin itself already enforces the maximum of eight.
    /// </summary>
    public bool CanSendPin => Shell.IsConnected && Pin.Length >= 4;

    private async System.Threading.Tasks.Task SendPinAsync()
    {
        try
        {
            var name = PinDeviceName?.Trim() ?? "";

            // Centinela de un solo uso: si está marcado, la próxima aceptación
            // se revoca al confirmar el servidor. Si la petición falla, se cancela.
            // Ventana de promesa amplia: el móvil puede tardar en introducir el PIN.
            PrepareOneTime(name, TimeSpan.FromMinutes(2));

            var resp = await Shell.Api.PairPinAsync(Pin, name);
            if (resp.Status)
            {
                Shell.Notify(Loc.T(IsOneTimePairing ? "Pair.Toast.OneTime" : "Pair.Toast.Paired"),
                             NoticeKind.Success);
                // The fields are cleared before the refresh, so the form is empty if the user
                // comes back to this page.
                Pin = ""; PinDeviceName = "";
                // The refresh is awaited before switching pages, so the Devices page opens with
                // the new phone already listed.
                await Shell.Devices.RefreshAsync();     // el móvil aparece en "Dispositivos"
                // Salta al listado para ver el dispositivo confirmado, ya con la lista refrescada.
                Shell.SelectedPage = Shell.Devices;
            }
            else
            {
                Shell.Guard.CancelOneTimePairing();   // no emparejado: no hay promesa pendiente que consumir
                // Uses the server's message when there is one, falling back to generic text only
                // when it is null.
                Shell.Notify(resp.Message ?? Loc.T("Pair.Toast.Failed"), NoticeKind.Error);
            }
        }
        catch (Exception ex) { Shell.Guard.CancelOneTimePairing(); Shell.ReportError(ex); }
    }

    // ---------------- OTP ----------------
    private string _passphrase = "";
    /// <summary>Contraseña de la sesión del móvil, requerida para pedir el OTP.</summary>
    public string Passphrase { get => _passphrase; set => Set(ref _passphrase, value); }

    private string _otpDeviceName = "";
    /// <summary>Nombre del móvil que se añadirá al confirmar (se puede editar antes del escaneo).</summary>
    public string OtpDeviceName { get => _otpDeviceName; set => Set(ref _otpDeviceName, value); }

    private string _otp = "";
    /// <summary>OTP que muestra el PC; el móvil lo introduce para emparejarse.</summary>
    public string Otp
    {
        get => _otp;
        private set
        {
            if (!Set(ref _otp, value)) return;
            // OtpDisplay, HasOtp and DeepLink all read Otp and have no backing field of their own.
            Raise(nameof(OtpDisplay));
            Raise(nameof(HasOtp));
            Raise(nameof(DeepLink));
        }
    }

    /// <summary>Texto del OTP para el bloque "Código": el número cuando hay OTP, <c>????</c> si no.</summary>
    public string OtpDisplay => string.IsNullOrEmpty(Otp) ? "????" : Otp;

    public bool HasOtp => !string.IsNullOrEmpty(Otp);

    private string _hostAddress = "";
    /// <summary>IP del host de streaming que debe escanear el móvil ("" si aún no la hay).</summary>
    public string HostAddress
    {
        get => _hostAddress;
        private set { if (Set(ref _hostAddress, value)) Raise(nameof(DeepLink)); }
    }

    private string _hostName = "";
    public string HostName
    {
        get => _hostName;
        private set { if (Set(ref _hostName, value)) Raise(nameof(DeepLink)); }
    }

    private string _otpMessage = "";
    /// <summary>Mensaje mostrado junto al OTP (resultado, error del servidor o vencimiento); "" si no hay.</summary>
    public string OtpMessage
    {
        get => _otpMessage;
        private set { if (Set(ref _otpMessage, value)) Raise(nameof(HasOtpMessage)); }
    }

    public bool HasOtpMessage => !string.IsNullOrWhiteSpace(OtpMessage);

    // El OTP dura 3 min.
    private bool _otpFailed;
    private DateTime _otpExpiresAt;
    private readonly DispatcherTimer _otpTimer;

    /// <summary>
    /// true cuando el OTP no está disponible: el servidor lo rechazó o el código venció.
    /// Mientras haya OTP válido es false.
    /// </summary>
    public bool OtpFailed
    {
        get => _otpFailed;
        private set => Set(ref _otpFailed, value);
    }

    // Cuenta atrás del válido por ventana del PC (3 min). Sólo corre con un OTP en curso.
    private string _otpCountdown = "";
    public string OtpCountdown
    {
        get => _otpCountdown;
        private set => Set(ref _otpCountdown, value);
    }

    /// <summary>
    /// Enlace art://&lt;host-ip&gt;:&lt;puerto&gt;?pin=&lt;otp&gt;&amp;passphrase=&lt;pass&gt;&amp;name=&lt;host&gt;
    /// usado por la app Android para emparejarse con el host.
    /// Se construye en tiempo de uso (no se guarda), a partir del OTP, la IP, la contraseña
    /// y el nombre del equipo que muestra el host — usado al pulsar "Copy Deeplink".
    /// </summary>
    public string DeepLink
    {
        get
        {
            // The link is empty until there is both a code and a host address. Copying before then
            // puts an empty string on the clipboard.
            if (!HasOtp || string.IsNullOrWhiteSpace(HostAddress)) return "";
            var port = Shell.Api.StreamPort;
            // Each value is escaped with EscapeDataString, so '&', '=' or spaces in the passphrase
            // or host name cannot split the query.
            return $"art://{HostAddress}:{port}?pin={System.Uri.EscapeDataString(Otp)}" +
                   $"&passphrase={System.Uri.EscapeDataString(Passphrase?.Trim() ?? "")}" +
                   $"&name={System.Uri.EscapeDataString(HostName ?? "")}";
        }
    }

    /// <summary>
    /// Trimmed length is checked, matching the Trim() applied when the passphrase is sent.
    /// </summary>
    public bool CanGenerateOtp => Shell.IsConnected && (Passphrase?.Trim().Length ?? 0) >= 4;

    private async System.Threading.Tasks.Task GenerateOtpAsync()
    {
        try
        {
            var name = OtpDeviceName?.Trim() ?? "";
            var resp = await Shell.Api.RequestOtpAsync(Passphrase.Trim(), name);
            if (!resp.Status)
            {
                // A rejected request cancels any one-time mark left by an earlier PIN or OTP
                // attempt, so no pending mark outlives a failure.
                Shell.Guard.CancelOneTimePairing();
                Otp = ""; OtpFailed = true;
                // Mensaje argumentado del servidor; si viniera vacío, texto genérico de fallo.
                OtpMessage = resp.Message ?? Loc.T("Pair.Otp.Failed");
                _otpTimer.Stop(); OtpCountdown = "";
                return;
            }

            // The one-time mark is placed only after the server accepts the request, with a
            // five-minute window. That is longer than the three-minute countdown, so a phone
            // entering the code near the end is still covered.
            PrepareOneTime(name, TimeSpan.FromMinutes(5));

            Otp = resp.Otp ?? "";
            HostName = resp.Name ?? "";
            // When the response carries no IP, the address the API talks to is used instead, so
            // DeepLink can still be built.
            HostAddress = string.IsNullOrWhiteSpace(resp.Ip) ? Shell.Api.Host : resp.Ip!;
            OtpFailed = false;
            OtpMessage = Loc.T(IsOneTimePairing ? "Pair.Otp.Ok.OneTime" : "Pair.Otp.Ok");

            // Cuenta atrás: 3 min.
            _otpExpiresAt = DateTime.UtcNow.AddMinutes(3);
            UpdateCountdown();
            _otpTimer.Start();
        }
        catch (Exception ex) { Shell.Guard.CancelOneTimePairing(); Shell.ReportError(ex); }
    }

    private void UpdateCountdown()
    {
        var left = _otpExpiresAt - DateTime.UtcNow;
        // Runs on each one-second tick. Once the three minutes are up, the code is cleared and
        // OtpFailed is set, so HasOtp turns false and CopyLinkCommand can no longer run.
        if (left <= TimeSpan.Zero)
        {
            _otpTimer.Stop();
            OtpCountdown = "";
            // El código ha vencido: se vacía y se muestra el aviso para pedir uno nuevo.
            // El nombre del equipo host (HostName) no se limpia.
            Otp = "";
            OtpFailed = true;
            OtpMessage = Loc.T("Pair.Otp.Expired");
            return;
        }
        // Uses Minutes and Seconds rather than TotalMinutes because the window is at most three
        // minutes. For example, 2 min 5.4 s left shows as "2:05".
        OtpCountdown = Loc.F("Pair.Otp.Countdown", $"{left.Minutes:0}:{left.Seconds:00}");
    }

    private void CopyLink()
    {
        try
        {
            System.Windows.Clipboard.SetText(DeepLink);
            Shell.Notify(Loc.T("Pair.Toast.LinkCopied"), NoticeKind.Success);
        }
        catch { Shell.Notify(Loc.T("Pair.Toast.ClipboardBusy"), NoticeKind.Warning); }
    }

    /// <summary>
    /// Al salir de la página se para la cuenta atrás, que seguiría ejecutándose en segundo plano.
    /// </summary>
    public override void OnDeactivated()
    {
        // _otpExpiresAt keeps its value, so OnActivatedAsync can resume the countdown on return.
        _otpTimer.Stop();
    }

    /// <summary>
    /// A code still shown on return gets its countdown back; one whose three minutes passed while
    /// away is marked expired at once by UpdateCountdown, which also stops the timer again.
    /// </summary>
    public override System.Threading.Tasks.Task OnActivatedAsync()
    {
        if (HasOtp) { _otpTimer.Start(); UpdateCountdown(); }
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
