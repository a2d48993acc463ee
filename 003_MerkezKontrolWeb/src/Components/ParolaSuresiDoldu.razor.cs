/*
 * Blazor component built by hand as a render tree: a forced password-change screen with a
 * read-only username, three password inputs and two buttons. Each password input writes its field
 * only on the change event, and the render reads `_hata` and `_calisiyor` back out. The primary
 * button runs `Degistir`, which checks that the two new passwords match and posts the current and
 * new password to the auth change-password endpoint. It then shows the server's `errorMessage`, a
 * fallback text or a translated exception in the error box, or on success notifies the user and
 * tells `AuthStateService`. The secondary button only logs out.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components;

public class ParolaSuresiDoldu : ComponentBase
{
    /// <summary>
    /// The first three fields hold the input values. `_hata` doubles as the switch for the error
    /// box: an empty string means no box is rendered.
    /// </summary>
    private string _mevcut = "", _yeni = "", _tekrar = "", _hata = "";
    /// <summary>
    /// While true, the primary button is disabled and its label changes. `Degistir` sets it around
    /// the request.
    /// </summary>
    private bool _calisiyor;

    [Inject] private BildirimService Bildirim { get; set; } = null!;
    [Inject] private ServerApiClient ApiClient { get; set; } = null!;
    [Inject] private AuthStateService Auth { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals so the diff matches frames between renders. Changing the
    /// `if` block's numbers or reusing one breaks that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(2, "Parola değiştirme - ");
            b.AddContent(3, "Talvirio");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:flex; align-items:center; justify-content:center; min-height:100vh; padding:20px;");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card");
        builder.AddAttribute(9, "style", "max-width:460px; width:100%; padding:28px;");
        builder.AddMarkupContent(10, "<div style=\"font-weight:700; font-size:1.05rem; margin-bottom:6px;\">Parolanızın süresi doldu</div>\n        ");
        builder.AddMarkupContent(11, "<div style=\"color:var(--text-secondary); font-size:.9rem; margin-bottom:18px;\">\n            Kurum parola politikası gereği parolanızı değiştirmeniz gerekiyor.\n            Değiştirene kadar panele devam edemezsiniz.\n        </div>\n\n        ");

        // Kullanıcı adı (salt okunur)
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-group");
        builder.AddMarkupContent(14, "<label class=\"form-label\">Kullanıcı adı</label>\n            ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "form-input oto-kullanici");
        // A name-only attribute renders as a boolean `readonly`. The username input with
        // `autocomplete=username` lets the browser pair the password fields with the account.
        builder.AddAttribute(17, "readonly");
        builder.AddAttribute(18, "autocomplete", "username");
        // If no user is loaded, the field shows an empty string.
        builder.AddAttribute(19, "value", Auth.CurrentUser?.Username ?? "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n\n        ");

        // Mevcut parola
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "form-group");
        builder.AddMarkupContent(23, "<label class=\"form-label\">Mevcut parola</label>\n            ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "form-input");
        builder.AddAttribute(26, "type", "password");
        builder.AddAttribute(27, "autocomplete", "current-password");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_mevcut));
        // The binder assigns `_mevcut` on change, not on each keystroke. The
        // `SetUpdatesAttributeName` call below tells the renderer this event updates `value`, so
        // the DOM and the field stay in sync.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _mevcut = v, _mevcut));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        // Yeni parola
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-group");
        builder.AddMarkupContent(33, "<label class=\"form-label\">Yeni parola</label>\n            ");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "class", "form-input");
        builder.AddAttribute(36, "type", "password");
        builder.AddAttribute(37, "autocomplete", "new-password");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_yeni));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _yeni = v, _yeni));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n        ");

        // Yeni parola (tekrar)
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "form-group");
        builder.AddMarkupContent(43, "<label class=\"form-label\">Yeni parola (tekrar)</label>\n            ");
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "class", "form-input");
        builder.AddAttribute(46, "type", "password");
        builder.AddAttribute(47, "autocomplete", "new-password");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_tekrar));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _tekrar = v, _tekrar));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // `Degistir` clears `_hata` first, so a stale message disappears on the next render after
        // a click.
        if (_hata.Length > 0)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "style", "margin:4px 0 12px; padding:8px 12px; border-radius:8px;\n                        background:var(--danger-fill); color:#fff; font-size:.84rem;");
            builder.AddContent(52, _hata);
            builder.CloseElement();
        }

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "btn btn-primary btn-block");
        // A true value prevents a second submit while a request runs. False removes the attribute.
        builder.AddAttribute(55, "disabled", _calisiyor);
        // Because the callback's receiver is `this`, the component re-renders when `Degistir`
        // yields and again when it finishes.
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Degistir));
        builder.AddContent(57, _calisiyor ? "Kaydediliyor..." : "Parolayı değiştir");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");

        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "class", "btn btn-secondary btn-block");
        builder.AddAttribute(61, "style", "margin-top:8px;");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cikis));
        builder.AddMarkupContent(63, "Çıkış yap");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task Degistir()
    {
        _hata = "";
        // This check runs before any request. Two equal values pass, including two empty strings,
        // and the server then decides.
        if (_yeni != _tekrar)
        {
            _hata = "Yeni parolalar birbirini tutmuyor.";
            return;
        }
        // Set before the first await, so the render at that yield already shows the busy label and
        // the disabled button.
        _calisiyor = true;
        try
        {
            // A new client is created for each call and disposed when the method exits.
            using var http = ApiClient.Create();
            var r = await http.PostAsJsonAsync(
                "api/Auth/change-password",
                new { currentPassword = _mevcut, newPassword = _yeni });
            if (!r.IsSuccessStatusCode)
            {
                try
                {
                    // The error body is read as a string-to-string map. A missing key or a null
                    // body falls back to the generic text. A non-JSON body or non-string values
                    // throw, and the inner catch sets the same fallback.
                    var hata = await r.Content.ReadFromJsonAsync<Dictionary<string, string>>();
                    _hata = hata != null && hata.TryGetValue("errorMessage", out var m)
                        ? m : "Parola değiştirilemedi.";
                }
                catch { _hata = "Parola değiştirilemedi."; }
                // `finally` still runs on this early return, so the button is re-enabled.
                return;
            }

            // The input fields are not cleared on success.
            Bildirim.Basari("Parolanız değiştirildi.");
            Auth.ParolaDegisti();
        }
        catch (Exception ex)
        {
            // Network and other failures from the request are turned into a user-facing message by
            // `HataCevirici.Turkce` and shown in the error box.
            _hata = HataCevirici.Turkce(ex);
        }
        finally
        {
            _calisiyor = false;
        }
    }

    /// <summary>
    /// Logout is not blocked by `_calisiyor`, so it can run while a change request is in flight.
    /// </summary>
    private async Task Cikis()
    {
        await Auth.LogoutAsync();
    }
}
