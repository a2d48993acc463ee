/*
 * Renders the interactive agent deployment page at /deploy, where a user picks computers and
 * installs the agent on them remotely, either in a queued batch or one machine at a time.
 * OnInitializedAsync subscribes to the hub's deploy-progress event, connects, and calls LoadData.
 * LoadData merges settings, domains, persisted computers, the server agent version, IP groups and
 * agent records into _computers, then builds the picker items. Background ping and group loading
 * then run and rebuild those items. BuildRenderTree reads these shared fields to draw badges and
 * buttons, DeploySelected starts a batch job, and OnAgentDeployProgress updates counters and
 * results until a BatchCompleted event ends the run.
 */
#pragma warning disable 1591

namespace MerkezKontrol.Web.Components.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net.Http.Json;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.Extensions.Configuration;
    using global::MerkezKontrol.Shared.Models;
    using global::MerkezKontrol.Web.Services;
    using global::MerkezKontrol.Web.Components.Pages;

    /// <summary>
    /// The nested attribute class at the bottom of the type gives this page the interactive server
    /// render mode, so click handlers and hub callbacks run in the server-side circuit.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/deploy")]
    [Deploy.__PrivateComponentRenderModeAttribute]
    public class Deploy : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        /// <summary>
        /// Draws the page in a fixed order: title, permission gate, header, loading spinner, error
        /// panel, toolbar, selected-computer cards, results list, and the picker dialog. Each early
        /// return stops everything after it. Sequence numbers identify positions in the tree for
        /// diffing, so every newly added element or attribute needs its own unused, stable number.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(2, "Ajan Da\u011F\u0131t\u0131m - ");
                __builder2.AddContent(3, "Talvirio");
            }
            ));
            __builder.CloseComponent();

            // Users without deploy.view see only this message. OnInitializedAsync makes the same
            // check, so for them no data is fetched and no hub handler is attached.
            if (!Auth.HasPermission("deploy.view"))
            {
                __builder.AddMarkupContent(4, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfay\u0131 g\u00F6r\u00FCnt\u00FCleme yetkiniz yok.</div>");
                return;
            }

            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "me-page-header");
            __builder.OpenElement(7, "div");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "me-page-title");
            __builder.AddMarkupContent(10, "\n            Ajan Da\u011F\u0131t\u0131m\n            ");
            __builder.OpenComponent<SayfaNotu>(11);
            __builder.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(13, "\n                Etki alan\u0131ndaki ve IP gruplar\u0131ndaki bilgisayarlara ajan\u0131 uzaktan (WMI ile) kurar.<br>\n                Kurulum hesab\u0131 \u015Fu s\u0131rayla se\u00E7ilir: \u00F6nce ");
                __builder2.AddMarkupContent(14, "<b>Ayarlar \u2192 Genel \u2192 Sunucu Ba\u011Flant\u0131s\u0131</b>\'ndaki da\u011F\u0131t\u0131m\n                kullan\u0131c\u0131s\u0131; o bo\u015Fsa ");
                __builder2.AddMarkupContent(15, "<b>A\u011F Yap\u0131land\u0131rma</b>\'da bilgisayar\u0131n grubuna ba\u011Fl\u0131 WMI/AD kimli\u011Fi. Hesap hedef bilgisayarda\n                yerel y\u00F6netici olmal\u0131d\u0131r.<br>\n                Sonu\u00E7lar ");
                __builder2.AddMarkupContent(16, "<b>Da\u011F\u0131t\u0131m Takip \u2192 Da\u011F\u0131t\u0131m Ge\u00E7mi\u015Fi</b>\'nde saklan\u0131r. WMI eri\u015Fimi olmayan bilgisayarlar i\u00E7in\n                ");
                __builder2.AddMarkupContent(17, "<b>Manuel Da\u011F\u0131t\u0131m</b>\'\u0131 kullan\u0131n.\n            ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // _loading starts out true, so the first render, which happens before LoadData has
            // finished, shows only this spinner and skips the toolbar and cards.
            if (_loading)
            {
                __builder.AddMarkupContent(18, "<div style=\"text-align:center; padding:60px; color:var(--text-secondary);\"><div class=\"spinner\" style=\"width:32px; height:32px; border-width:3px; margin:0 auto 16px;\"></div>\n        <div>Bilgisayarlar y\u00FCkleniyor...</div></div>");
                return;
            }

            // A non-empty _errorMessage replaces the whole page body with the message and a retry
            // button. LoadData sets it on load failure or when nothing at all was found, and
            // LoadGroupComputers sets it on a failed group scan. The retry runs LoadData, which
            // clears the message first.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "style", "max-width:500px;");
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "card");
                __builder.OpenElement(23, "div");
                __builder.AddAttribute(24, "style", "padding:10px 14px; background:rgba(239,68,68,.12); border:1px solid rgba(239,68,68,.3); border-radius:var(--radius-sm); color:var(--danger-text); font-size:.85rem; margin-bottom:16px;");
                __builder.AddContent(25, _errorMessage);
                __builder.CloseElement();
                __builder.AddMarkupContent(26, "\n            ");
                __builder.AddMarkupContent(27, "<p style=\"font-size:.85rem; color:var(--text-secondary);\">\n                Domain yap\u0131land\u0131rman\u0131z\u0131 <a href=\"/discovery\" style=\"color:var(--accent-text);\">Discovery &gt; Domain Yap\u0131land\u0131rma</a> sayfas\u0131ndan kontrol edin.\n            </p>\n            ");
                __builder.OpenElement(28, "button");
                __builder.AddAttribute(29, "class", "btn btn-primary");
                __builder.AddAttribute(30, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadData));
                __builder.AddContent(31, "Tekrar Dene");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                return;
            }

            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "card");
            __builder.AddAttribute(34, "style", "margin-bottom:16px;");
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "style", "display:flex; gap:12px; align-items:center; flex-wrap:wrap;");
            __builder.OpenElement(37, "button");
            __builder.AddAttribute(38, "class", "btn btn-secondary");
            // The handler only sets _showPicker. The ComputerPicker block at the end of this
            // method reads that flag on the next render.
            __builder.AddAttribute(39, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => _showPicker = true)));
            __builder.AddMarkupContent(40, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align:middle; margin-right:4px;\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n                Bilgisayar Se\u00E7 (");
            // Shows the selected count against every loaded computer, for example "(3 / 40)" when
            // three of forty names are selected.
            __builder.AddContent(41, _selectedComputers.Count);
            __builder.AddContent(42, " / ");
            __builder.AddContent(43, _computers.Count);
            __builder.AddMarkupContent(44, ")\n            ");
            __builder.CloseElement();

            // The group selector and its load button appear only when LoadData managed to fetch at
            // least one IP group.
            if (_ipGroups.Count > 0)
            {
                __builder.OpenElement(45, "select");
                __builder.AddAttribute(46, "class", "form-input");
                __builder.AddAttribute(47, "style", "width:200px; padding:6px 10px; font-size:.82rem;");
                // This is two-way binding. The value is formatted from _selectedGroupId, and
                // onchange parses the chosen option back into that int. The placeholder option
                // carries "0", which keeps the load button disabled.
                __builder.AddAttribute(48, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selectedGroupId));
                __builder.AddAttribute(49, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selectedGroupId = __value, _selectedGroupId));
                __builder.SetUpdatesAttributeName("value");
                __builder.OpenElement(50, "option");
                __builder.AddAttribute(51, "value", "0");
                __builder.AddMarkupContent(52, "\u2014 IP Grubu Se\u00E7 \u2014");
                __builder.CloseElement();
                foreach (var ipg in _ipGroups)
                {
                    __builder.OpenElement(53, "option");
                    __builder.AddAttribute(54, "value", ipg.Id);
                    __builder.AddContent(55, ipg.Name);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(56, "\n                ");
                __builder.OpenElement(57, "button");
                __builder.AddAttribute(58, "class", "btn btn-secondary");
                __builder.AddAttribute(59, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadGroupComputers));
                // Also disabled while the background all-groups load runs, because it shares the
                // _discoveringGroup flag with LoadGroupComputers.
                __builder.AddAttribute(60, "disabled", _discoveringGroup || _selectedGroupId == 0);
                __builder.AddContent(61, _discoveringGroup ? "Taran\u0131yor..." : "Gruptan Y\u00FCkle");
                __builder.CloseElement();
            }

            // Starting a batch needs deploy.execute in addition to the deploy.view permission
            // already checked above.
            if (Auth.HasPermission("deploy.execute"))
            {
                __builder.OpenElement(62, "button");
                __builder.AddAttribute(63, "class", "btn btn-primary");
                __builder.AddAttribute(64, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeploySelected));
                // Blocked while a batch is running and when the selection is empty, so
                // DeploySelected is not started twice or with no targets.
                __builder.AddAttribute(65, "disabled", _deploying || !_selectedComputers.Any());
                if (_deploying)
                {
                    __builder.AddMarkupContent(66, "<div class=\"spinner\" style=\"width:16px; height:16px; border-width:2px;\"></div>\n                        ");
                    __builder.OpenElement(67, "span");
                    __builder.AddMarkupContent(68, "Da\u011F\u0131t\u0131l\u0131yor (");
                    __builder.AddContent(69, _deployCompleted);
                    __builder.AddContent(70, "/");
                    __builder.AddContent(71, _deployTotal);
                    __builder.AddContent(72, ")...");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(73, "span");
                    __builder.AddMarkupContent(74, "Se\u00E7ilenlere Kur (");
                    __builder.AddContent(75, _selectedComputers.Count);
                    __builder.AddContent(76, ")");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The OK/error counts and the progress bar appear only once a batch is running
                // with a known total. The total comes first from the batch response and later from
                // hub events.
                if (_deploying && _deployTotal > 0)
                {
                    __builder.OpenElement(77, "div");
                    __builder.AddAttribute(78, "style", "min-width:200px;");
                    __builder.OpenElement(79, "div");
                    __builder.AddAttribute(80, "style", "display:flex; justify-content:space-between; font-size:.7rem; color:var(--text-muted); margin-bottom:2px;");
                    __builder.OpenElement(81, "span");
                    __builder.AddContent(82, _deploySuccessCount);
                    __builder.AddContent(83, " OK");
                    __builder.CloseElement();
                    if (_deployFailCount > 0)
                    {
                        __builder.OpenElement(84, "span");
                        __builder.AddAttribute(85, "style", "color:var(--danger-text);");
                        __builder.AddContent(86, _deployFailCount);
                        __builder.AddContent(87, " hata");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(88, "\n                        ");
                    __builder.OpenElement(89, "div");
                    __builder.AddAttribute(90, "style", "height:4px; background:var(--bg-secondary); border-radius:2px; overflow:hidden;");
                    __builder.OpenElement(91, "div");
                    // The width percentage uses integer division. For example, 7 completed of 20
                    // gives 700 / 20 = 35%. The zero check repeats the outer guard so the division
                    // cannot hit zero.
                    __builder.AddAttribute(92, "style", "height:100%; width:" + (_deployTotal > 0 ? (_deployCompleted * 100 / _deployTotal) : 0) + "%; background:#3b82f6; border-radius:2px; transition:width .3s;");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }

            __builder.OpenElement(93, "button");
            __builder.AddAttribute(94, "class", "btn btn-secondary");
            __builder.AddAttribute(95, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshList));
            // Disabled only while RefreshList itself runs. The background ping and group loads it
            // starts afterwards do not disable it.
            __builder.AddAttribute(96, "disabled", _discovering);
            __builder.AddMarkupContent(97, "\u21BB Yenile");
            __builder.CloseElement();
            // When both background jobs run at once, the group-loading notice wins and the ping
            // notice is hidden.
            if (_discoveringGroup)
            {
                __builder.AddMarkupContent(98, "<span style=\"font-size:.78rem; color:var(--text-muted); display:flex; align-items:center; gap:4px;\"><div class=\"spinner\" style=\"width:14px; height:14px; border-width:2px;\"></div>\n                    IP gruplar\u0131ndan bilgisayarlar y\u00FCkleniyor...\n                </span>");
            }
            else if (_pinging)
            {
                __builder.AddMarkupContent(99, "<span style=\"font-size:.78rem; color:var(--text-muted); display:flex; align-items:center; gap:4px;\"><div class=\"spinner\" style=\"width:14px; height:14px; border-width:2px;\"></div>\n                    \u00C7evrimi\u00E7i durumu taran\u0131yor...\n                </span>");
            }

            // Counts every entry in _deployResults. That includes skipped batch targets, the
            // "Toplu" failure rows and service-restart rows, not only per-host install results.
            if (_deployResults.Any())
            {
                __builder.OpenElement(100, "span");
                __builder.AddAttribute(101, "style", "font-size:.82rem; margin-left:auto; color:var(--text-secondary);");
                __builder.AddMarkupContent(102, "\n                    Son: ");
                __builder.AddContent(103, _deployResults.Count(r => r.Success));
                __builder.AddContent(104, " basarili, ");
                __builder.AddContent(105, _deployResults.Count(r => !r.Success));
                __builder.AddMarkupContent(106, " basarisiz\n                ");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            if (_selectedComputers.Any())
            {
                __builder.OpenElement(107, "div");
                __builder.AddAttribute(108, "style", "display:grid; grid-template-columns:repeat(auto-fill, minmax(220px, 1fr)); gap:10px; margin-bottom:16px;");
                // Cards follow the order of _computers, filtered by the selected names. A selected
                // name that is not in _computers gets no card, even though it is counted in the
                // button labels.
                foreach (var pc in _computers.Where(c => _selectedComputers.Contains(c.Name)))
                {
                    // A machine counts as online if its agent is reported online or if its name
                    // answered the bulk ping. BuildPickerItems uses the same rule.
                    var isOnline = (pc.HasAgent && !string.IsNullOrEmpty(pc.AgentId) && _onlineAgentIds.Contains(pc.AgentId))
                                || (!string.IsNullOrEmpty(pc.Name) && _onlineHosts.Contains(pc.Name));

                    __builder.OpenElement(109, "div");
                    __builder.AddAttribute(110, "class", "card");
                    __builder.AddAttribute(111, "style", "padding:12px; position:relative;");
                    __builder.OpenElement(112, "button");
                    __builder.AddAttribute(113, "style", "position:absolute; top:6px; right:8px; background:none; border:none; cursor:pointer; color:var(--text-muted); font-size:1rem;");
                    // Removes the name from the same set instance that is passed to the picker as
                    // PreSelected. The event callback re-renders, so the card disappears.
                    __builder.AddAttribute(114, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => _selectedComputers.Remove(pc.Name))));
                    __builder.AddContent(115, "\u00D7");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(116, "\n                    ");
                    __builder.OpenElement(117, "div");
                    __builder.AddAttribute(118, "style", "display:flex; align-items:center; gap:8px; margin-bottom:6px;");
                    __builder.AddMarkupContent(119, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"var(--text-secondary)\" stroke-width=\"1.5\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n                        ");
                    __builder.OpenElement(120, "span");
                    __builder.AddAttribute(121, "style", "font-weight:600; font-size:.85rem;");
                    __builder.AddContent(122, pc.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(123, "\n                    ");
                    __builder.OpenElement(124, "div");
                    __builder.AddAttribute(125, "style", "font-size:.75rem; color:var(--text-muted); margin-bottom:6px;");
                    __builder.AddContent(126, string.IsNullOrEmpty(pc.IpAddress) ? "\u2014" : pc.IpAddress);
                    if (!string.IsNullOrEmpty(pc.Domain))
                    {
                        __builder.OpenElement(127, "span");
                        __builder.AddMarkupContent(128, " \u00B7 ");
                        __builder.AddContent(129, pc.Domain);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(130, "\n                    ");
                    __builder.OpenElement(131, "div");
                    __builder.AddAttribute(132, "style", "display:flex; gap:4px; align-items:center; flex-wrap:wrap;");

                    // These flags are computed on every render from the current online sets. Cards
                    // therefore reflect the latest ping and agent data, even between picker-item
                    // rebuilds.
                    var isOfflineAgent = pc.HasAgent && !string.IsNullOrEmpty(pc.AgentId) && !_onlineAgentIds.Contains(pc.AgentId);
                    var isPingable = !string.IsNullOrEmpty(pc.Name) && _onlineHosts.Contains(pc.Name);
                    var isFormatted = IsLikelyFormatted(pc, isOfflineAgent, isPingable);
                    var isOld = IsOldVersion(pc);
                    // The first matching case wins, so the order sets priority: formatted, then
                    // service stopped, then old version, then plain installed. For example, an
                    // installed agent that is offline, answers ping and was last seen ten days ago
                    // shows "Formatlanmış", even if its version is also old.
                    switch (pc.AgentStatus)
                    {
                        case AgentInstallStatus.Installed when isFormatted:
                            __builder.AddMarkupContent(133, "<span class=\"badge badge-danger\" style=\"font-size:.65rem;\">Formatlanm\u0131\u015F</span>");
                            break;
                        case AgentInstallStatus.Installed when isOfflineAgent:
                            __builder.AddMarkupContent(134, "<span class=\"badge badge-warning\" style=\"font-size:.65rem;\">Servis Durmu\u015F</span>");
                            break;
                        case AgentInstallStatus.Installed when isOld:
                            __builder.OpenElement(135, "span");
                            __builder.AddAttribute(136, "class", "badge badge-warning");
                            __builder.AddAttribute(137, "style", "font-size:.65rem;");
                            __builder.AddContent(138, "Eski (");
                            __builder.AddContent(139, pc.AgentVersion);
                            __builder.AddContent(140, ")");
                            __builder.CloseElement();
                            break;
                        case AgentInstallStatus.Installed:
                            __builder.AddMarkupContent(141, "<span class=\"badge badge-success\" style=\"font-size:.65rem;\">Kurulu</span>");
                            break;
                        case AgentInstallStatus.Installing:
                            __builder.AddMarkupContent(142, "<span class=\"badge badge-warning\" style=\"font-size:.65rem;\">Kuruluyor...</span>");
                            break;
                        case AgentInstallStatus.Failed:
                            __builder.AddMarkupContent(143, "<span class=\"badge badge-danger\" style=\"font-size:.65rem;\">Ba\u015Far\u0131s\u0131z</span>");
                            break;
                        default:
                            __builder.AddMarkupContent(144, "<span class=\"badge badge-secondary\" style=\"font-size:.65rem;\">Kurulu De\u011Fil</span>");
                            break;
                    }
                    // The online badge is added next to the status badge rather than replacing it,
                    // so a card can show both.
                    if (isOnline)
                    {
                        __builder.AddMarkupContent(145, "<span class=\"badge badge-success\" style=\"font-size:.65rem;\">\u00C7evrimi\u00E7i</span>");
                    }
                    if (Auth.HasPermission("deploy.execute"))
                    {
                        // Because && binds tighter than ||, the install button appears when the
                        // machine looks formatted, or when its status is neither Installed nor
                        // Installing. That covers failed and not-installed machines.
                        if (isFormatted || pc.AgentStatus != AgentInstallStatus.Installed && pc.AgentStatus != AgentInstallStatus.Installing)
                        {
                            __builder.OpenElement(146, "button");
                            __builder.AddAttribute(147, "class", "btn btn-sm btn-primary");
                            __builder.AddAttribute(148, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeploySingle(pc)));
                            __builder.AddAttribute(149, "disabled", _deploying);
                            __builder.AddAttribute(150, "style", "padding:2px 8px; font-size:.7rem; margin-left:auto;");
                            __builder.AddMarkupContent(151, "\n                                Kur\n                            ");
                            __builder.CloseElement();
                        }
                    }

                    // The service-start button is for machines that still have an installed agent
                    // which is offline, but which do not look formatted. It needs the separate
                    // agents.services permission.
                    if (Auth.HasPermission("agents.services") && pc.AgentStatus == AgentInstallStatus.Installed && isOfflineAgent && !isFormatted)
                    {
                        __builder.OpenElement(152, "button");
                        __builder.AddAttribute(153, "class", "btn btn-sm");
                        __builder.AddAttribute(154, "style", "padding:2px 8px; font-size:.7rem; margin-left:auto; background:var(--warning-fill); color:white;");
                        __builder.AddAttribute(155, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RestartService(pc)));
                        // Membership in _restartingHosts disables this card's button and shows
                        // "..." until RestartService removes the name again.
                        __builder.AddAttribute(156, "disabled", _restartingHosts.Contains(pc.Name));
                        __builder.AddContent(157, _restartingHosts.Contains(pc.Name) ? "..." : "Servisi Ba\u015Flat");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(158, "div");
                __builder.AddAttribute(159, "style", "text-align:center; padding:60px; color:var(--text-muted);");
                __builder.AddMarkupContent(160, "<svg width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1\" style=\"margin-bottom:12px; opacity:.5;\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><path d=\"M8 21h8M12 17v4\"></path></svg>\n            ");
                __builder.AddMarkupContent(161, "<div style=\"font-size:.9rem; margin-bottom:8px;\">Henuz bilgisayar secilmedi</div>\n            ");
                __builder.OpenElement(162, "button");
                __builder.AddAttribute(163, "class", "btn btn-primary");
                __builder.AddAttribute(164, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(() => _showPicker = true)));
                __builder.AddContent(165, "Bilgisayar Sec");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Single-install and restart results are inserted at the top of the list. Batch events
            // and skipped targets are appended at the bottom.
            if (_deployResults.Any())
            {
                __builder.OpenElement(166, "div");
                __builder.AddAttribute(167, "class", "card");
                __builder.AddAttribute(168, "style", "margin-top:16px;");
                __builder.AddMarkupContent(169, "<div class=\"card-header\" style=\"display:flex; align-items:center; justify-content:space-between; gap:8px; flex-wrap:wrap;\"><h3 class=\"card-title\">Da\u011F\u0131t\u0131m Sonu\u00E7lar\u0131</h3>\n                <a href=\"deploy-jobs\" style=\"font-size:.78rem;\">Sonu\u00E7lar kaydedilir: Da\u011F\u0131t\u0131m Takip \u2192 Da\u011F\u0131t\u0131m Ge\u00E7mi\u015Fi</a></div>\n            ");
                __builder.OpenElement(170, "div");
                __builder.AddAttribute(171, "style", "max-height:200px; overflow-y:auto; font-size:.82rem; font-family:var(--font-mono);");
                foreach (var r in _deployResults)
                {
                    __builder.OpenElement(172, "div");
                    __builder.AddAttribute(173, "style", "padding:4px 0; color:" + (r.Success ? "var(--success-text)" : "var(--danger-text)") + ";");
                    __builder.AddContent(174, r.Success ? "+" : "x");
                    __builder.AddContent(175, " ");
                    __builder.AddContent(176, r.TargetHost);
                    __builder.AddMarkupContent(177, " \u2014 ");
                    __builder.AddContent(178, r.Message);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // The picker gets the prepared items, the domain list and the current selection. On
            // confirm it hands back a set of names through OnPickerConfirm, and cancel just clears
            // _showPicker.
            if (_showPicker)
            {
                __builder.OpenComponent<ComputerPicker>(179);
                __builder.AddComponentParameter(180, "Title", "Ajan Da\u011F\u0131t\u0131m\u0131 - Bilgisayar Se\u00E7in");
                __builder.AddComponentParameter(181, "Items", _pickerItems);
                __builder.AddComponentParameter(182, "Domains", _pickerDomains);
                __builder.AddComponentParameter(183, "PreSelected", _selectedComputers);
                __builder.AddComponentParameter(184, "ShowAgentFilter", true);
                __builder.AddComponentParameter(185, "ShowStatusFilter", true);
                __builder.AddComponentParameter(186, "CurrentVersion", _serverVersion);
                __builder.AddComponentParameter(187, "OnConfirm", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<HashSet<string>>(this, OnPickerConfirm));
                __builder.AddComponentParameter(188, "OnCancel", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => _showPicker = false));
                __builder.CloseComponent();
            }
        }

        /// <summary>
        /// Holds a server URL set by LoadData from the settings API. While it is null, the getter
        /// falls back to the configured ServerApi:BaseUrl with trailing slashes removed, or to an
        /// empty string when that key is missing.
        /// </summary>
        private string _serverUrlSecilen;
        private string _serverUrl
        {
            get => _serverUrlSecilen ?? (Config["ServerApi:BaseUrl"]?.TrimEnd('/') ?? "");
            set => _serverUrlSecilen = value;
        }

        /// <summary>
        /// Bildirim shows the notifications that RefreshList raises on sync or reload failure.
        /// Those failures do not go to the page's error panel.
        /// </summary>
        [Inject] private MerkezKontrol.Web.Services.BildirimService Bildirim { get; set; } = default!;
        [Inject] private IConfiguration Config { get; set; } = default!;
        [Inject] private HubConnectionService Hub { get; set; } = default!;
        [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// Every API method creates its own HttpClient through ApiClient.Create, so the timeout set
        /// in LoadGroupComputers affects only that one call.
        /// </summary>
        [Inject] private MerkezKontrol.Web.Services.ServerApiClient ApiClient { get; set; } = default!;
        private bool _loading = true;
        /// <summary>
        /// True only while RefreshList runs. It disables the refresh button.
        /// </summary>
        private bool _discovering = false;
        private string _errorMessage = string.Empty;

        private List<MerkezKontrol.Shared.Models.AdComputer> _computers = new();
        private List<DomainConfigDto> _domains = new();
        /// <summary>
        /// Names are matched with the default, case-sensitive string comparer, and they come back
        /// from the picker as PickerItem Ids, which are computer names.
        /// </summary>
        private HashSet<string> _selectedComputers = new(); // bilgisayar adları
        private bool _showPicker = false;

        // ComputerPicker data
        private List<ComputerPicker.PickerItem> _pickerItems = new();
        private List<string> _pickerDomains = new();
        /// <summary>
        /// Set by DeploySelected. The catch block, a failed HTTP response, an empty queue, or a
        /// BatchCompleted hub event clears it.
        /// </summary>
        private bool _deploying = false;
        private bool _pinging = false;
        private int _deployProgress = 0;
        /// <summary>
        /// Shared by batch, single-install and service-restart results. DeploySelected clears it at
        /// the start of each batch.
        /// </summary>
        private List<MerkezKontrol.Shared.Models.DeploymentResult> _deployResults = new();
        /// <summary>Çevrimiçi ajan ID'leri — /api/Agents'tan</summary>
        private HashSet<string> _onlineAgentIds = new();
        /// <summary>
        /// Keyed case-insensitively by agent id. ToDictionary throws on duplicate ids, which lands
        /// in the surrounding catch and resets the online set.
        /// </summary>
        private Dictionary<string, AgentFullDto> _agentMap = new(StringComparer.OrdinalIgnoreCase);

        // Ping tabanlı çevrimiçi tespiti: ping'e yanıt veren bilgisayar adları.
        private HashSet<string> _onlineHosts = new();

        // Servis yeniden başlatma isteği bekleyen bilgisayarlar
        private readonly HashSet<string> _restartingHosts = new();

        // Server version for badge comparison
        private string _serverVersion = "";

        // IP Group state
        private List<IpGroupDto> _ipGroups = new();
        /// <summary>
        /// Zero is the placeholder option and means no group is chosen. LoadGroupComputers returns
        /// at once in that case.
        /// </summary>
        private int _selectedGroupId = 0;
        private bool _discoveringGroup = false;


        // Progress tracking
        private string _deployJobId = "";
        /// <summary>
        /// These four counters are overwritten wholesale by each hub progress event. DeploySelected
        /// seeds them before the batch request.
        /// </summary>
        private int _deployTotal = 0;
        private int _deployCompleted = 0;
        private int _deploySuccessCount = 0;
        private int _deployFailCount = 0;

        // --- API DTOs ---

        private sealed class DomainConfigDto
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// RefreshList skips domains whose Type equals "Workgroup", ignoring case. Every other
            /// type is synced with the stored username and password.
            /// </summary>
            public string Type { get; set; } = "AD";
            public string Username { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string IpRange { get; set; } = string.Empty;
        }

        /// <summary>Ajan bilgileri — bilgisayar badge'leri için</summary>
        private sealed class AgentFullDto
        {
            public string AgentId { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string IpAddress { get; set; } = "";
            public string DomainName { get; set; } = "";
            /// <summary>
            /// LoadData and RefreshList treat any non-zero status as online and zero as offline.
            /// Offline agents missing from the computer list are added to it.
            /// </summary>
            public int Status { get; set; }
            public string AgentVersion { get; set; } = "";
            /// <summary>
            /// Feeds IsLikelyFormatted. Here, a missing value counts as a sign that the machine was
            /// formatted.
            /// </summary>
            public DateTimeOffset? LastSeen { get; set; }
        }

        /// <summary>
        /// Response of api/Agents/latest-version. Its Version is trimmed and stored in
        /// _serverVersion for old-version badges.
        /// </summary>
        private sealed class LatestVersionDto { public string Version { get; set; } = ""; }

        private sealed class IpGroupDto
        {
            /// <summary>
            /// The group selector uses Id as the option value and Name as the option text.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string GroupType { get; set; } = "";
            public string Subnets { get; set; } = "";
            public bool IsActive { get; set; }
        }

        // --- Lifecycle ---

        protected override async Task OnInitializedAsync()
        {
            // Returns before subscribing or loading, matching the render gate, so users without
            // deploy.view cause no API calls.
            if (!Auth.HasPermission("deploy.view")) return;
            // The handler is attached before the connection is made and data is loaded, so
            // progress events that arrive once the hub is connected reach this page.
            Hub.OnAgentDeployProgress += OnAgentDeployProgress;
            await Hub.ConnectAsync();
            await LoadData();
        }

        // --- Data loading ---

        private async Task LoadData()
        {
            // Resetting both fields and rendering at once lets the retry button switch straight to
            // the spinner while the requests run.
            _loading = true;
            _errorMessage = string.Empty;
            StateHasChanged();

            try
            {
                // Requests below run in sequence on this client. A failure in settings, domains or
                // persisted computers jumps to the outer catch, while the later sections catch
                // their own errors.
                var http = ApiClient.Create();
                // Server URL
                var settings = await http.GetFromJsonAsync<Dictionary<string, string>>("api/Settings");
                // A missing ServerUrl key keeps the current value, which is the configured
                // fallback unless an earlier load set one.
                if (settings is not null)
                    _serverUrl = settings.GetValueOrDefault("ServerUrl", _serverUrl);

                // Domain configs
                var domains = await http.GetFromJsonAsync<List<DomainConfigDto>>("api/AdDiscovery/domains");
                _domains = domains ?? new();

                // Cache'den okuma (F5 hizli)
                var persisted = await http.GetFromJsonAsync<List<MerkezKontrol.Shared.Models.AdComputer>>("api/AdDiscovery/persisted");
                // Replaces the list with the server's persisted computers. The agent merge below
                // and the background group load then add more entries.
                _computers = persisted ?? new();

                // Sunucu version'ı (badge ve filtreleme için)
                try
                {
                    var latest = await http.GetFromJsonAsync<LatestVersionDto>("api/Agents/latest-version");
                    _serverVersion = latest?.Version ?? "";
                    // 4-segment version: "2.20.67.0" → "2.20.67"
                    if (_serverVersion.EndsWith(".0"))
                        if (_serverVersion.Count(c => c == '.') == 3)
                            _serverVersion = _serverVersion[..^2];
                }
                catch { /* sessizce geç */ }

                // IP Groups
                try
                {
                    // If the IP groups cannot be fetched, the list is left empty, which hides the
                    // group selector in the toolbar.
                    var groups = await http.GetFromJsonAsync<List<IpGroupDto>>("api/IpGroup");
                    _ipGroups = groups ?? new();
                }
                catch { _ipGroups = new(); }

                // Agent bilgilerini getir — kurulu mu kontrolü için
                try
                {
                    var agents = await http.GetFromJsonAsync<List<AgentFullDto>>("api/Agents") ?? new();
                    // Holds the ids of agents whose Status is non-zero. The card and picker online
                    // checks look ids up here.
                    _onlineAgentIds = agents.Where(a => a.Status != 0)
                                             .Select(a => a.AgentId)
                                             .ToHashSet();

                    // Eşleme tablosu: ajan ID'si → ajan bilgisi
                    _agentMap = agents.ToDictionary(a => a.AgentId, StringComparer.OrdinalIgnoreCase);

                    // Sunucu cache'inde ajan bilgileri olan bilgisayarları güncelle
                    foreach (var c in _computers.Where(c => c.HasAgent && !string.IsNullOrEmpty(c.AgentId)))
                    {
                        // The null-forgiving operator is backed by the filter above, which passes
                        // only computers with a non-empty AgentId.
                        if (_agentMap.TryGetValue(c.AgentId!, out var agent))
                        {
                            c.AgentVersion = agent.AgentVersion ?? "";
                            c.AgentLastSeen = agent.LastSeen;
                        }
                    }

                    // Listede olmayan ajanları bilgisayar listesine ekle.
                    var unmatched = agents
                        .Where(a => a.Status == 0 && !string.IsNullOrEmpty(a.MachineName))
                        .ToList();
                    // Offline agents whose machine name is not yet listed are added as installed
                    // computers, so a stopped agent still appears even if the persisted cache
                    // lacks it. Online agents that are not listed are not added here.
                    foreach (var oa in unmatched)
                    {
                        // The name match ignores case, so "PC01" and "pc01" count as the same
                        // computer and no second entry is added.
                        if (!_computers.Any(c => c.Name.Equals(oa.MachineName, StringComparison.OrdinalIgnoreCase)))
                        {
                            _computers.Add(new MerkezKontrol.Shared.Models.AdComputer
                            {
                                Name = oa.MachineName,
                                IpAddress = oa.IpAddress ?? "",
                                Domain = oa.DomainName ?? "",
                                HasAgent = true,
                                AgentId = oa.AgentId,
                                AgentStatus = AgentInstallStatus.Installed,
                                AgentVersion = oa.AgentVersion ?? "",
                                AgentLastSeen = oa.LastSeen
                            });
                        }
                    }
                }
                catch
                {
                    // On failure, only the online set is reset. _agentMap and the computer list
                    // keep whatever was assigned before the exception.
                    _onlineAgentIds = new();
                }

                // The error is set only when all three lists are empty. A single saved domain or
                // IP group suppresses it even if no computers were found.
                if (_computers.Count == 0 && _domains.Count == 0 && _ipGroups.Count == 0)
                {
                    _errorMessage =
                        "Kayıtlı domain veya IP grubu bulunamadı. Ağ Yapılandırma sayfasından grup ekleyin.";
                }

                // At this point the online-by-ping set is still empty or from an earlier run.
                // RunPingInBackground rebuilds the items once its results arrive.
                BuildPickerItems();
            }
            catch (Exception ex)
            {
                // Covers the settings, domains and persisted-computer requests. HataCevirici turns
                // the exception into the Turkish text shown in the error panel.
                _errorMessage = "Veri yüklenirken hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the page always leaves the spinner and
                // shows either content or the error panel.
                _loading = false;
                StateHasChanged();
            }

            // Ping & Group yükleme: sayfa yüklendikten sonra arka planda
            _ = RunPingInBackground();
            _ = LoadAllGroupComputersInBackground();
        }

        private async Task RunPingInBackground()
        {
            try
            {
                // The flag drives the "Çevrimiçi durumu taranıyor" notice. InvokeAsync sends the
                // render request through the component's dispatcher, because this method runs
                // detached from the event that started it.
                _pinging = true;
                await InvokeAsync(StateHasChanged);
                var http = ApiClient.Create();
                // Caps the bulk ping at 30 seconds. A cancellation surfaces inside
                // PingComputersAsync, which then clears _onlineHosts.
                using var pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await PingComputersAsync(http, pingCts.Token);
                // Rebuilds the picker items so their online and formatted flags reflect the new
                // ping results.
                BuildPickerItems();
            }
            catch { /* arka plan hatası — listeyi bozma */ }
            finally
            {
                _pinging = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Tüm IP gruplarındaki bilgisayarları arka planda ana listeye ekler;
        /// adı veya IP adresi zaten listede olanlar atlanır.
        /// </summary>
        private async Task LoadAllGroupComputersInBackground()
        {
            // Sets the same flag that LoadGroupComputers uses. While this runs, the "Gruptan
            // Yükle" button is disabled and the group-loading notice is shown.
            _discoveringGroup = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                var http = ApiClient.Create();
                // Fetches the computers of all IP groups in one call. A null body becomes an empty
                // list.
                var groupComputers = await http.GetFromJsonAsync<List<AdComputer>>("api/IpGroup/group-computers")
                                     ?? new List<AdComputer>();
                foreach (var gc in groupComputers)
                {
                    // A group computer is skipped if its name matches a listed one ignoring case,
                    // or if its IP string is equal. For example, two machines with different names
                    // but the same address keep only the first. Empty IP strings also compare
                    // equal.
                    if (!_computers.Any(c => c.Name.Equals(gc.Name, StringComparison.OrdinalIgnoreCase)
                                          || c.IpAddress == gc.IpAddress))
                        _computers.Add(gc);
                }
                BuildPickerItems();
            }
            catch { /* arka plan hatası — listeyi bozma */ }
            finally
            {
                _discoveringGroup = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task LoadGroupComputers()
        {
            // With the placeholder option selected there is nothing to scan, so the method returns
            // without touching any state.
            if (_selectedGroupId == 0)
            {
                return;
            }
            _discoveringGroup = true;
            StateHasChanged();
            try
            {
                var http = ApiClient.Create();
                // Raises this client's timeout to three minutes, because the discover-computers
                // request scans the group's address ranges.
                http.Timeout = TimeSpan.FromMinutes(3);
                // Uses the same duplicate rule as the background group load, so rescanning a group
                // only adds machines that are new by both name and IP.
                var groupComputers = await http.GetFromJsonAsync<List<AdComputer>>(
                    $"api/IpGroup/{_selectedGroupId}/discover-computers")
                    ?? new List<AdComputer>();
                foreach (var gc in groupComputers)
                {
                    if (!_computers.Any(c => c.Name.Equals(gc.Name, StringComparison.OrdinalIgnoreCase)
                                          || c.IpAddress == gc.IpAddress))
                        _computers.Add(gc);
                }
                BuildPickerItems();
            }
            catch (Exception ex)
            {
                // The message goes to _errorMessage, so the page switches to the error panel until
                // the retry button reloads the data.
                _errorMessage = "Grup tarama hatası: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
            }
            finally
            {
                _discoveringGroup = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Syncs each saved non-workgroup domain on the server, then rereads the persisted computer
        /// list and reapplies the agent merge. Finally it starts the same background ping and group
        /// load as LoadData.
        /// </summary>
        private async Task RefreshList()
        {
            _discovering = true;
            StateHasChanged();
            try
            {
                var http = ApiClient.Create();

                // 1) Kayıtlı etki alanlarını (Workgroup hariç) sunucu üzerinden eşitle.
                var syncHataları = new List<string>();
                // Domains are synced one after another. A failure on one is recorded and the loop
                // moves on to the next.
                foreach (var d in _domains.Where(d =>
                             !d.Type.Equals("Workgroup", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Sends the domain name and the stored credentials from the domains API as
                        // a JSON body.
                        var yanit = await http.PostAsJsonAsync("api/AdDiscovery/sync", new
                        {
                            domain = d.Name,
                            username = d.Username,
                            password = d.Password
                        });
                        // A non-null message from HataMesaji counts as a failed sync, and the body
                        // is not parsed for that domain.
                        var hata = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(yanit);
                        if (hata is not null) { syncHataları.Add($"{d.Name}: {hata}"); continue; }

                        // Boş sonuç: kullanıcı sahte-negatif sıfır-cihaz listesi görmesin.
                        var sonuc = await yanit.Content.ReadFromJsonAsync<EsitlemeSonucu>();
                        // A missing body or a count of zero is recorded as a failure with an
                        // explanatory message, even though the HTTP call itself succeeded.
                        if (sonuc is null || sonuc.Count == 0)
                            syncHataları.Add($"{d.Name}: etki alanından hiç bilgisayar alınamadı. Kimlik bilgisi yanlış olabilir ya da etki alanı denetleyicisine ulaşılamıyor olabilir (ayrıntı sunucu günlüğünde).");
                    }
                    catch (Exception ex)
                    {
                        syncHataları.Add($"{d.Name}: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}");
                    }
                }

                // All domain failures are joined with spaces into one notification, and the
                // refresh continues regardless.
                if (syncHataları.Count > 0)
                    Bildirim.Hata("Liste yenilendi, ancak eşitleme tamamlanamadı. "
                                   + string.Join(" ", syncHataları));

                // 2) Sonucu DB'den persisted ucundan oku.
                var persisted = await http.GetFromJsonAsync<List<AdComputer>>("api/AdDiscovery/persisted");
                // The list is replaced wholesale from the persisted endpoint. Computers from
                // offline agents and IP groups are added back afterwards, as in LoadData.
                _computers = persisted ?? new();

                // Agent status
                try
                {
                    // Repeats the agent merge from LoadData on the replaced list: online ids, the
                    // id map, version and last-seen updates, and adding unlisted offline agents.
                    var agents = await http.GetFromJsonAsync<List<AgentFullDto>>("api/Agents") ?? new();
                    _onlineAgentIds = agents.Where(a => a.Status != 0)
                                             .Select(a => a.AgentId)
                                             .ToHashSet();
                    _agentMap = agents.ToDictionary(a => a.AgentId, StringComparer.OrdinalIgnoreCase);

                    // Ajanı olan bilgisayarların ajan bilgilerini güncelle
                    foreach (var c in _computers.Where(c => c.HasAgent && !string.IsNullOrEmpty(c.AgentId)))
                    {
                        if (_agentMap.TryGetValue(c.AgentId!, out var agent))
                        {
                            c.AgentVersion = agent.AgentVersion ?? "";
                            c.AgentLastSeen = agent.LastSeen;
                        }
                    }

                    // Only agents with Status zero and a machine name are added, matched by name
                    // ignoring case, as in LoadData.
                    foreach (var oa in agents.Where(a => a.Status == 0 && !string.IsNullOrEmpty(a.MachineName)))
                    {
                        if (!_computers.Any(c => c.Name.Equals(oa.MachineName, StringComparison.OrdinalIgnoreCase)))
                        {
                            _computers.Add(new MerkezKontrol.Shared.Models.AdComputer
                            {
                                Name = oa.MachineName,
                                IpAddress = oa.IpAddress ?? "",
                                Domain = oa.DomainName ?? "",
                                HasAgent = true,
                                AgentId = oa.AgentId,
                                AgentStatus = AgentInstallStatus.Installed,
                                AgentVersion = oa.AgentVersion ?? "",
                                AgentLastSeen = oa.LastSeen
                            });
                        }
                    }
                }
                catch { _onlineAgentIds = new(); }

                // Rebuilds the picker from the refreshed list. Ping and group results are applied
                // later by the background tasks started below.
                BuildPickerItems();
            }
            catch (Exception ex)
            {
                // Failures here, such as reading the persisted list, go to a notification rather
                // than the error panel, so the current page stays usable.
                Bildirim.Hata("Liste yenilenirken hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
            }
            finally
            {
                _discovering = false;
                StateHasChanged();
            }
            // RefreshList's own work is finished before these start, so the refresh button is
            // re-enabled while ping and group loading are still running.
            _ = RunPingInBackground();
            _ = LoadAllGroupComputersInBackground();
        }

        /// <summary>
        /// Posts the distinct non-empty computer names and expects a name-to-boolean map back. Only
        /// names mapped to true are kept. Later lookups use pc.Name with the set's default
        /// case-sensitive comparer.
        /// </summary>
        private async Task PingComputersAsync(HttpClient client, CancellationToken ct = default)
        {
            try
            {
                var targets = _computers
                    .Where(c => !string.IsNullOrEmpty(c.Name))
                    .Select(c => c.Name)
                    .Distinct()
                    .ToList();
                // With no names to ping, the online set is cleared and no request is sent.
                if (targets.Count == 0) { _onlineHosts = new(); return; }

                var resp = await client.PostAsJsonAsync("api/AdDiscovery/bulk-ping", targets, ct);
                // The status code is not checked before reading. A body that is not a
                // name-to-boolean map throws, and the catch below clears the set.
                var map = await resp.Content.ReadFromJsonAsync<Dictionary<string, bool>>(cancellationToken: ct);
                _onlineHosts = map?.Where(kv => kv.Value).Select(kv => kv.Key).ToHashSet() ?? new();
            }
            catch
            {
                // On any failure, including cancellation after 30 seconds, no machine counts as
                // online by ping.
                _onlineHosts = new();
            }
        }

        /// <summary>
        /// Rebuilds the picker's snapshot from the current _computers, online sets and server
        /// version. It has to be called after any of those change, because the picker does not
        /// recompute them itself.
        /// </summary>
        private void BuildPickerItems()
        {
            // Builds the picker's domain filter: distinct non-empty domain names, sorted.
            _pickerDomains = _computers.Select(c => c.Domain)
                .Where(d => !string.IsNullOrEmpty(d)).Distinct().OrderBy(d => d).ToList();

            _pickerItems = _computers.Select(pc =>
            {
                // Çevrimiçi: ajan çevrimiçiyse ya da bilgisayar ping'e yanıt veriyorsa
                var isOnline = (pc.HasAgent && !string.IsNullOrEmpty(pc.AgentId) && _onlineAgentIds.Contains(pc.AgentId))
                            || (!string.IsNullOrEmpty(pc.Name) && _onlineHosts.Contains(pc.Name));

                // Same formatted and old-version inputs as the cards in BuildRenderTree, so the
                // picker and the cards agree on badges.
                var isOfflineAgent = pc.HasAgent && !string.IsNullOrEmpty(pc.AgentId) && !_onlineAgentIds.Contains(pc.AgentId);
                var isPingable = !string.IsNullOrEmpty(pc.Name) && _onlineHosts.Contains(pc.Name);
                var isFormatted = IsLikelyFormatted(pc, isOfflineAgent, isPingable);
                var isOld = IsOldVersion(pc);

                // Türkçe badge metinleri
                var agentBadge = pc.AgentStatus switch
                {
                    AgentInstallStatus.Installed when isFormatted => "Formatlanmış",
                    AgentInstallStatus.Installed when isOfflineAgent && !isFormatted => "Servis Durmuş",
                    AgentInstallStatus.Installed when isOld => $"Eski ({pc.AgentVersion})",
                    AgentInstallStatus.Installed => "Kurulu",
                    AgentInstallStatus.Failed => "Başarısız",
                    _ => ""
                };

                // The class switch follows the same case order as the text switch above.
                // Installing and not-installed machines get empty badge text but the
                // badge-secondary class, while the cards show "Kuruluyor..." and "Kurulu Değil"
                // for them.
                var badgeClass = pc.AgentStatus switch
                {
                    AgentInstallStatus.Installed when isFormatted => "badge-danger",
                    AgentInstallStatus.Installed when isOfflineAgent => "badge-warning",
                    AgentInstallStatus.Installed when isOld => "badge-warning",
                    AgentInstallStatus.Installed => "badge-success",
                    AgentInstallStatus.Failed => "badge-danger",
                    _ => "badge-secondary"
                };

                // Id and Name are both the computer name, so the set returned by the picker holds
                // names. The subtitle is the domain alone when the IP is empty, otherwise "IP ·
                // domain".
                return new ComputerPicker.PickerItem
                {
                    Id = pc.Name,
                    Name = pc.Name,
                    Subtitle = string.IsNullOrEmpty(pc.IpAddress) ? pc.Domain : $"{pc.IpAddress} · {pc.Domain}",
                    Group = pc.Domain ?? "",
                    Badge = agentBadge,
                    BadgeClass = badgeClass,
                    HasAgent = pc.HasAgent,
                    IsOnline = isOnline,
                    IsPingable = isPingable,
                    IsAgentOnline = pc.HasAgent && !string.IsNullOrEmpty(pc.AgentId) && _onlineAgentIds.Contains(pc.AgentId),
                    IsFormatted = isFormatted,
                    IsOldVersion = isOld,
                    Version = pc.AgentVersion ?? ""
                };
            }).ToList();
        }

        /// <summary>
        /// Ajan son görüldü tarihi temel alınarak formatlanmış makine tespiti.
        /// Ajan çevrimdışıyken cihaz ping'e yanıt veriyorsa ve ajan 7 gün veya daha uzun süredir
        /// görülmediyse makine büyük ihtimalle formatlanmıştır.
        /// </summary>
        private bool IsLikelyFormatted(AdComputer pc, bool isOfflineAgent, bool isPingable)
        {
            // A missing LastSeen, checked next, counts as formatted, but only after this guard.
            // The guard requires an offline agent on a machine that answers ping.
            if (!isOfflineAgent || !isPingable) return false; // Ping yoksa offline olabilir — sadece "Servis durmuş"

            // LastSeen yoksa ya hiç online olmamış ya DB'den silinmiş
            if (pc.AgentLastSeen is null) return true;

            // Son 7 gün içinde gelen bir istek yoksa formatlanmış diye değerlendir
            var eskidirMi = (DateTimeOffset.UtcNow - pc.AgentLastSeen.Value).TotalDays >= 7;
            // The check uses elapsed days against UTC now. For example, last seen 8 days ago gives
            // 8 ≥ 7, so true, while 6.5 days gives false.
            return eskidirMi;
        }

        private bool IsOldVersion(AdComputer pc)
        {
            // Without both versions no comparison is made, so an empty _serverVersion, for example
            // after a failed lookup, turns off every old-version badge.
            if (string.IsNullOrEmpty(pc.AgentVersion) || string.IsNullOrEmpty(_serverVersion))
                return false;
            var normalServer = NormalizeVersion(_serverVersion);
            var normalAgent = NormalizeVersion(pc.AgentVersion);
            return !normalAgent.Equals(normalServer, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeVersion(string v)
        {
            if (v.EndsWith(".0") && v.Count(c => c == '.') == 3)
                return v[..^2];
            return v;
        }

        /// <summary>
        /// Replaces the selection with the set the picker returns rather than copying it, and
        /// closes the dialog. The event callback then re-renders the cards.
        /// </summary>
        private async Task OnPickerConfirm(HashSet<string> selected)
        {
            _selectedComputers = selected;
            _showPicker = false;
        }

        /// <summary>
        /// The target is the IP address if present, then the DNS host name, then the plain name.
        /// Domain and credentials are sent as empty strings, so only the target and the server URL
        /// come from this page.
        /// </summary>
        private DeploymentRequest BuildRequest(AdComputer pc)
        {
            var target = !string.IsNullOrEmpty(pc.IpAddress) ? pc.IpAddress
                       : !string.IsNullOrEmpty(pc.DnsHostName) ? pc.DnsHostName
                       : pc.Name;
            return new DeploymentRequest
            {
                TargetHost = target,
                Domain = "",
                Username = "",
                Password = "",
                ServerUrl = _serverUrl
            };
        }

        /// <summary>
        /// Marks the selected machines as installing and queues them all with one batch request. It
        /// then records the job id and any targets the server skipped, and leaves _deploying set
        /// while the server is working.
        /// </summary>
        private async Task DeploySelected()
        {
            _deploying = true;
            _deployProgress = 0;
            // Clears results from earlier runs, including restart and single-install rows, before
            // the batch starts.
            _deployResults.Clear();
            StateHasChanged();

            // Takes the targets from _computers, so a selected name missing from that list is
            // neither sent nor counted.
            var selectedPcs = _computers.Where(c => _selectedComputers.Contains(c.Name)).ToList();
            _deployTotal = selectedPcs.Count;
            _deployCompleted = 0;
            _deploySuccessCount = 0;
            _deployFailCount = 0;

            // Marks every target as installing before the request, so the cards show
            // "Kuruluyor..." at once. Hub events or skip entries later change these statuses.
            foreach (var c in selectedPcs) c.AgentStatus = AgentInstallStatus.Installing;
            StateHasChanged();

            try
            {
                var http = ApiClient.Create();
                // Tek istekle tüm hedefleri kuyruğa al; ilerleme SignalR olaylarıyla izlenir.
                var response = await http.PostAsJsonAsync("api/NetworkScan/deploy-batch", new
                {
                    targets = selectedPcs.Select(t => t.Name).ToList(),
                    domain = "",
                    user = "",
                    pass = "",
                    serverUrl = _serverUrl
                });
                // Case-insensitive property matching lets the response fields bind regardless of
                // the casing the server uses.
                var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                if (response.IsSuccessStatusCode)
                {
                    // The job id lets OnAgentDeployProgress ignore events from other jobs. For
                    // example, with 10 selected and 2 skipped, QueuedCount of 8 becomes the bar
                    // total and two failure rows are added. A null body keeps the selected count
                    // as the total.
                    var result = await response.Content.ReadFromJsonAsync<BatchDeployResp>(opts);
                    _deployJobId = result?.JobId ?? "";
                    _deployTotal = result?.QueuedCount ?? selectedPcs.Count;
                    // Ön-filtre ile atlanan hedefleri işaretle ve listede sonuç göster
                    foreach (var skip in result?.Skipped ?? new List<AtlananHedef>())
                    {
                        // A skipped target is matched by name ignoring case and marked Failed, so
                        // its card shows the install button again.
                        var tgt = _computers.FirstOrDefault(c => c.Name.Equals(skip.Target, StringComparison.OrdinalIgnoreCase));
                        if (tgt is not null) tgt.AgentStatus = AgentInstallStatus.Failed;
                        _deployResults.Add(new MerkezKontrol.Shared.Models.DeploymentResult
                        {
                            TargetHost = skip.Target,
                            Success = false,
                            Message = skip.Message,
                        });
                    }
                    // If nothing was queued, no BatchCompleted event is expected, so the flag is
                    // cleared here. For example, three selected and three skipped gives
                    // QueuedCount 0.
                    if (result is null || result.QueuedCount == 0)
                    {
                        _deploying = false; // hiç hedef kuyruğa girmedi
                    }
                }
                else
                {
                    // On an HTTP error the whole batch counts as failed: every target is marked
                    // Failed and a single "Toplu" row carries the server's message or a default
                    // text.
                    var hata = await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(response);
                    foreach (var c in selectedPcs) c.AgentStatus = AgentInstallStatus.Failed;
                    _deployResults.Add(new MerkezKontrol.Shared.Models.DeploymentResult
                    {
                        TargetHost = "Toplu",
                        Success = false,
                        Message = hata ?? "Dağıtım başlatılamadı.",
                    });
                    _deploying = false;
                }
            }
            catch (Exception ex)
            {
                // The batch flag is cleared here because a failed request starts no job, and the
                // exception text goes into a single "Toplu" result row.
                _deploying = false;
                _deployResults.Add(new MerkezKontrol.Shared.Models.DeploymentResult
                {
                    TargetHost = "Toplu",
                    Success = false,
                    Message = MerkezKontrol.Shared.HataCevirici.Turkce(ex)
                });
            }

            // The progress bar stays up while _deploying is true. Later updates come only from hub
            // events handled in OnAgentDeployProgress.
            StateHasChanged();
            // Progress çubuğu SignalR progress olaylarıyla güncellenir; BatchCompleted _deploying'i temizler.
        }

        /// <summary>
        /// Asks the server to start the agent service on one host and puts the outcome at the top
        /// of the results list. Membership in _restartingHosts disables that card's button
        /// meanwhile.
        /// </summary>
        private async Task RestartService(AdComputer pc)
        {
            if (string.IsNullOrEmpty(pc.Name)) return;
            _restartingHosts.Add(pc.Name);
            StateHasChanged();
            try
            {
                var http = ApiClient.Create();
                var restartResp = await http.PostAsJsonAsync("api/Agents/remote-restart-service", new
                {
                    hostNames = new List<string> { pc.Name }
                });
                if (restartResp.IsSuccessStatusCode)
                {
                    // Reads only the first entry of the returned list. An empty or null list gives
                    // a failure row with the message "Başarısız".
                    var res = await restartResp.Content.ReadFromJsonAsync<List<SvcRestartResult>>();
                    var first = res?.FirstOrDefault();
                    _deployResults.Insert(0, new MerkezKontrol.Shared.Models.DeploymentResult
                    {
                        TargetHost = pc.Name,
                        Success = first?.Success ?? false,
                        Message = first?.Message ?? (first?.Success == true ? "Servis başlatıldı" : "Başarısız"),
                    });
                }
                else
                {
                    _deployResults.Insert(0, new MerkezKontrol.Shared.Models.DeploymentResult
                    {
                        TargetHost = pc.Name,
                        Success = false,
                        Message = "İstek başarısız",
                    });
                }
            }
            catch (Exception ex)
            {
                _deployResults.Insert(0, new MerkezKontrol.Shared.Models.DeploymentResult
                {
                    TargetHost = pc.Name,
                    Success = false,
                    Message = MerkezKontrol.Shared.HataCevirici.Turkce(ex)
                });
            }
            // Placed after all branches, so the host's button is re-enabled whether the request
            // succeeded, failed or threw.
            _restartingHosts.Remove(pc.Name);
            StateHasChanged();
        }

        /// <summary>
        /// Element of the restart response. Only Success and Message of the first entry are read.
        /// </summary>
        private sealed class SvcRestartResult
        {
            public string HostName { get; set; } = "";
            public bool Success { get; set; }
            public string Message { get; set; } = "";
        }

        // Progress bar, SignalR ajan progress olaylarıyla güncelleniyor (aşağıdaki OnAgentDeployProgress
        // handler'ı). BatchCompleted state geldiğinde _deploying = false ile süreç bitiyor.

        private async Task DeploySingle(AdComputer pc)
        {
            pc.AgentStatus = AgentInstallStatus.Installing;
            StateHasChanged();

            var req = BuildRequest(pc);
            try
            {
                var http = ApiClient.Create();
                var response = await http.PostAsJsonAsync("api/deployment/deploy", req);
                // The body is read as text once, so that a failed parse can fall back to a result
                // built from the status code. For example, a JSON null body parses to null and
                // triggers the fallback.
                var json = await response.Content.ReadAsStringAsync();
                MerkezKontrol.Shared.Models.DeploymentResult? result = null;
                try { result = System.Text.Json.JsonSerializer.Deserialize<MerkezKontrol.Shared.Models.DeploymentResult>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { /* Beklenmeyen JSON — aşağıda yedek sonuç üret */ }
                result ??= new MerkezKontrol.Shared.Models.DeploymentResult
                {
                    TargetHost = pc.Name,
                    Success = response.IsSuccessStatusCode,
                    Message = response.IsSuccessStatusCode ? "Dağıtım tamamlandı."
                              : (await MerkezKontrol.Web.Services.ApiYanit.HataMesaji(response) ?? "Dağıtım başarısız.")
                };

                // The card status follows the parsed result's Success flag rather than the HTTP
                // status code whenever the body could be parsed.
                pc.AgentStatus = result.Success
                    ? AgentInstallStatus.Installed
                    : AgentInstallStatus.Failed;

                // The result goes to the top of the list, and earlier entries are kept.
                _deployResults.Insert(0, result);
            }
            catch (Exception ex)
            {
                pc.AgentStatus = AgentInstallStatus.Failed;
                _deployResults.Insert(0, new MerkezKontrol.Shared.Models.DeploymentResult
                {
                    TargetHost = pc.Name,
                    Success = false,
                    Message = MerkezKontrol.Shared.HataCevirici.Turkce(ex)
                });
            }
            StateHasChanged();
        }

        /// <summary>Toplu dağıtım yanıtı: iş kimliği, kuyruğa alınan ve atlanan hedefler.</summary>
        private sealed class BatchDeployResp
        {
            /// <summary>
            /// Saved in _deployJobId to filter hub progress events. QueuedCount becomes
            /// _deployTotal.
            /// </summary>
            public string JobId { get; set; } = "";
            public int QueuedCount { get; set; }
            /// <summary>
            /// May be null. DeploySelected treats null as an empty list of skipped targets.
            /// </summary>
            public List<AtlananHedef>? Skipped { get; set; }
        }
        private sealed class AtlananHedef
        {
            public string Target { get; set; } = "";
            public string Message { get; set; } = "";
        }

        private sealed class EsitlemeSonucu
        {
            /// <summary>
            /// Number of computers the server got from the domain during sync. Zero is reported to
            /// the user as a failed sync.
            /// </summary>
            public int Count { get; set; }
        }

        // ---------- SignalR progress (Hub) ----------

        private void OnAgentDeployProgress(AgentDeployProgressEvent evt)
        {
            // Event'leri UI thread'ine güvenli geçir.
            // JobId filtre: kullanıcı farklı dağıtım başlatırsa eski progress karışmaz.
            if (!string.IsNullOrEmpty(_deployJobId) && evt.JobId != _deployJobId) return;
            // The filter above accepts every event while _deployJobId is empty, for example before
            // the first batch response has been read. The update is fire-and-forget, so the hub's
            // caller does not wait for the render.
            _ = InvokeAsync(() =>
            {
                // The counters are replaced with the server's running totals, not accumulated
                // here. For example, an event with 5 of 8 completed sets the bar to 500 / 8 = 62%.
                _deployCompleted = evt.CompletedCount;
                _deploySuccessCount = evt.SuccessCount;
                _deployFailCount = evt.FailCount;
                _deployTotal = evt.TotalCount;
                _deployProgress = evt.CompletedCount;

                // Bu hostname listede varsa durumunu güncelle, sonuç satırını yaz
                if (!string.IsNullOrEmpty(evt.Hostname))
                {
                    // The host is matched ignoring case. "Installed" and "Failed" map to their
                    // statuses, and any other state, including "BatchCompleted" when a hostname is
                    // present, maps to Installing.
                    var target = _computers.FirstOrDefault(c => c.Name.Equals(evt.Hostname, StringComparison.OrdinalIgnoreCase));
                    if (target is not null)
                    {
                        target.AgentStatus = evt.State == "Installed" ? AgentInstallStatus.Installed
                                             : evt.State == "Failed" ? AgentInstallStatus.Failed
                                             : AgentInstallStatus.Installing;
                    }
                    // A non-installing state updates an existing row for the same host, matched
                    // case-sensitively, or appends a new one. A host skipped earlier therefore
                    // keeps a single row. Success is true only for "Installed".
                    if (evt.State != "Installing")
                    {
                        var existing = _deployResults.FirstOrDefault(r => r.TargetHost == evt.Hostname);
                        if (existing is not null)
                        {
                            existing.Success = evt.State == "Installed";
                            existing.Message = evt.Message;
                        }
                        else
                        {
                            _deployResults.Add(new MerkezKontrol.Shared.Models.DeploymentResult
                            {
                                TargetHost = evt.Hostname,
                                Success = evt.State == "Installed",
                                Message = evt.Message
                            });
                        }
                    }
                }

                // Ends the run and clears the selection, which removes the cards and shows the
                // empty-selection prompt.
                if (evt.State == "BatchCompleted")
                {
                    _deploying = false;
                    _selectedComputers.Clear();
                }
                StateHasChanged();
            });
        }

        /// <summary>
        /// Detaches the handler so the hub no longer calls into this component after it leaves the
        /// page.
        /// </summary>
        public void Dispose()
        {
            Hub.OnAgentDeployProgress -= OnAgentDeployProgress;
        }

        /// <summary>
        /// Supplies the render mode for the attribute applied to the class, returning
        /// InteractiveServer through Mode.
        /// </summary>
        private sealed class __PrivateComponentRenderModeAttribute : global::Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            private static global::Microsoft.AspNetCore.Components.IComponentRenderMode ModeImpl => global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
            public override global::Microsoft.AspNetCore.Components.IComponentRenderMode Mode => ModeImpl;
        }
    }
}
