/*
 * Builds the Security Center page as a tree of MudBlazor components wrapped in a LicenseGate,
 * reading the component's fields for every number, table row and form value it shows. The page has
 * a header and four stat cards, then five tabs: active sessions, blocked IPs, security events,
 * HTTP flood protection and non-HTTP service-flood protection. Buttons route clicks to the
 * component's handler methods through EventCallback, which re-renders the component after each
 * handler finishes. Inputs on the two protection tabs bind two-way straight into the _ddosSettings
 * and _sfSettings objects. Those edits stay in memory until the matching save button's handler
 * runs. Both protection tabs show only a spinner while their settings object is null.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Components.Security;

public partial class SecurityDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// The renderer calls this on every render of the component, including the re-render that
    /// follows each EventCallback handler, and it rebuilds the entire frame list from the current
    /// field values. The renderer then diffs that list against the previous one using the integer
    /// sequence numbers, which are constants tied to each source position. They must stay unique
    /// within a fragment and must not change between renders. Renumbering them, or reusing one
    /// number in two different branches, would make the diff pair up the wrong frames and could
    /// discard or mix up child component state.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Everything on the page is passed as ChildContent to LicenseGate together with the
        // SecurityCenter feature value and a display name. So whether any of the cards, tabs or
        // handlers below are ever rendered depends on LicenseGate invoking that fragment. None of
        // the fields read further down are touched unless it does.
        __builder.OpenComponent<global::SelneVex.Components.Shared.LicenseGate>(0);
        __builder.AddComponentParameter(1, "Feature", global::SelneVex.Models.Feature.SecurityCenter);
        __builder.AddComponentParameter(2, "FeatureName", "Security Center");
        // A RenderFragment is a delegate that runs when the child component renders its content,
        // not when this method runs. Each field read inside this lambda therefore sees the value
        // at the moment LicenseGate renders. The builder passed in (__builder2 here, __builder3
        // and deeper further in) belongs to the component rendering that content, so frames must
        // be added to the innermost builder in scope.
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        // The shared page header takes a title, an icon given as raw SVG path markup, and a
        // subtitle. All three are fixed strings here, so the header does not change between
        // renders.
        __builder2.OpenComponent<global::SelneVex.Components.Shared.SolrovexPageHeader>(4);
        __builder2.AddComponentParameter(5, "Title", "Security Center");
        __builder2.AddComponentParameter(6, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
        __builder2.AddComponentParameter(7, "Subtitle", "Sessions, blocked IPs, and security audit");
        __builder2.CloseComponent();
        // Whitespace-only markup frames keep the same spacing between blocks that the HTML source
        // layout would produce. They carry sequence numbers like any other frame, so removing one
        // shifts nothing else, because every frame's number is a literal.
        __builder2.AddMarkupContent(8, "\r\n\r\n");
        // The stat-card row is a MudGrid with spacing 3 and a bottom margin. It holds four MudItem
        // cells with the same structure, differing only in accent class, icon, colours and the
        // value shown.
        __builder2.OpenComponent<global::MudBlazor.MudGrid>(9);
        __builder2.AddComponentParameter(10, "Spacing", 3);
        __builder2.AddComponentParameter(11, "Class", "mb-4");
        __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            __builder3.OpenComponent<global::MudBlazor.MudItem>(13);
            // The breakpoint widths share a 12-column grid. At md each card takes 3 columns, so
            // all four fit on one row (12 / 3 = 4). At sm each takes 6, giving two rows of two. At
            // xs each takes the full 12, stacking the four cards vertically.
            __builder3.AddComponentParameter(14, "xs", 12);
            __builder3.AddComponentParameter(15, "sm", 6);
            __builder3.AddComponentParameter(16, "md", 3);
            __builder3.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(18);
                __builder4.AddComponentParameter(19, "Elevation", 0);
                // Every stat card uses the same padding and stat-card class plus one accent class
                // that differs per card: blue here, then red, orange and teal. Elevation 0 removes
                // the shadow, and the inline border uses the palette divider colour so the card
                // outline follows the active theme.
                __builder4.AddComponentParameter(20, "Class", "pa-4 solrovex-stat-card solrovex-stat-accent-blue");
                __builder4.AddComponentParameter(21, "Style", "border:1px solid var(--mud-palette-divider)");
                __builder4.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    // The card header is a flex row with the uppercase label pushed to the left
                    // and the tinted icon badge pushed to the right by justify-space-between. The
                    // mb-3 class spaces it from the big number below.
                    __builder5.OpenElement(23, "div");
                    __builder5.AddAttribute(24, "class", "d-flex align-center justify-space-between mb-3");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(25);
                    __builder5.AddComponentParameter(26, "Typo", global::MudBlazor.Typo.subtitle2);
                    __builder5.AddComponentParameter(27, "Color", global::MudBlazor.Color.Secondary);
                    // The label is forced to small uppercase text with extra letter spacing
                    // through inline style, overriding the subtitle2 typography sizes. The same
                    // style string is repeated verbatim on all four cards, so a change here must
                    // be copied to the others to keep them matching.
                    __builder5.AddComponentParameter(28, "Style", "text-transform:uppercase;letter-spacing:0.06em;font-size:0.68rem;font-weight:700;");
                    __builder5.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(30, "Active Sessions");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(31, "\r\n                ");
                    __builder5.OpenElement(32, "div");
                    __builder5.AddAttribute(33, "class", "solrovex-stat-icon");
                    // The badge background is the icon colour at 10% opacity: 21, 101, 192 are the
                    // decimal channels of the hex colour 1565C0 set on the icon, with alpha 0.1.
                    // The other cards follow the same rule with their own colour pairs, so
                    // changing an icon colour means changing its rgba background too.
                    __builder5.AddAttribute(34, "style", "background:rgba(21,101,192,0.1);");
                    __builder5.OpenComponent<global::MudBlazor.MudIcon>(35);
                    // MudIcon accepts the icon as SVG path markup in a string and places it inside
                    // an svg element. The font-size in the style sets the rendered icon size to
                    // 20px, and the colour overrides the theme colour.
                    __builder5.AddComponentParameter(36, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>");
                    __builder5.AddComponentParameter(37, "Style", "color:#1565C0;font-size:20px;");
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    __builder5.CloseElement();
                    __builder5.AddMarkupContent(38, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(39);
                    __builder5.AddComponentParameter(40, "Typo", global::MudBlazor.Typo.h4);
                    __builder5.AddComponentParameter(41, "Style", "font-weight:700;letter-spacing:-0.02em;");
                    __builder5.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // The big number is the Count of _activeSessions, the same list the Active
                        // Sessions tab binds as table items. Within one render the card and the
                        // table therefore agree. AddContent turns the integer into text, so an
                        // empty list shows 0 rather than nothing.
                        __builder6.AddContent(43, _activeSessions.Count);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(44, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(45);
                    __builder5.AddComponentParameter(46, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(47, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(48, "Class", "mt-1");
                    // The caption under each number is fixed text. Only the number above it, and
                    // on the MFA card its colour, changes with the data.
                    __builder5.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(50, "connected users");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            // The second card repeats the first card's layout with the red accent and shows the
            // blocked-IP count.
            __builder3.AddMarkupContent(51, "\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudItem>(52);
            __builder3.AddComponentParameter(53, "xs", 12);
            __builder3.AddComponentParameter(54, "sm", 6);
            __builder3.AddComponentParameter(55, "md", 3);
            __builder3.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(57);
                __builder4.AddComponentParameter(58, "Elevation", 0);
                __builder4.AddComponentParameter(59, "Class", "pa-4 solrovex-stat-card solrovex-stat-accent-red");
                __builder4.AddComponentParameter(60, "Style", "border:1px solid var(--mud-palette-divider)");
                __builder4.AddAttribute(61, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenElement(62, "div");
                    __builder5.AddAttribute(63, "class", "d-flex align-center justify-space-between mb-3");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(64);
                    __builder5.AddComponentParameter(65, "Typo", global::MudBlazor.Typo.subtitle2);
                    __builder5.AddComponentParameter(66, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(67, "Style", "text-transform:uppercase;letter-spacing:0.06em;font-size:0.68rem;font-weight:700;");
                    __builder5.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(69, "Blocked IPs");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(70, "\r\n                ");
                    __builder5.OpenElement(71, "div");
                    __builder5.AddAttribute(72, "class", "solrovex-stat-icon");
                    // The red badge tint follows the same rule: 198, 40, 40 are the channels of
                    // the hex colour C62828 set on this card's icon, at 10% opacity.
                    __builder5.AddAttribute(73, "style", "background:rgba(198,40,40,0.1);");
                    __builder5.OpenComponent<global::MudBlazor.MudIcon>(74);
                    __builder5.AddComponentParameter(75, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>");
                    __builder5.AddComponentParameter(76, "Style", "color:#C62828;font-size:20px;");
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    __builder5.CloseElement();
                    __builder5.AddMarkupContent(77, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(78);
                    __builder5.AddComponentParameter(79, "Typo", global::MudBlazor.Typo.h4);
                    __builder5.AddComponentParameter(80, "Style", "font-weight:700;letter-spacing:-0.02em;");
                    __builder5.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // This count comes from _blockedIps, the same list the Blocked IPs tab
                        // lists. When that list is empty, the card shows 0 while the tab shows its
                        // "No blocked IPs." message.
                        __builder6.AddContent(82, _blockedIps.Count);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(83, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(84);
                    __builder5.AddComponentParameter(85, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(86, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(87, "Class", "mt-1");
                    __builder5.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(89, "addresses blocked");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(90, "\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudItem>(91);
            __builder3.AddComponentParameter(92, "xs", 12);
            __builder3.AddComponentParameter(93, "sm", 6);
            __builder3.AddComponentParameter(94, "md", 3);
            __builder3.AddAttribute(95, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(96);
                __builder4.AddComponentParameter(97, "Elevation", 0);
                __builder4.AddComponentParameter(98, "Class", "pa-4 solrovex-stat-card solrovex-stat-accent-orange");
                __builder4.AddComponentParameter(99, "Style", "border:1px solid var(--mud-palette-divider)");
                __builder4.AddAttribute(100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenElement(101, "div");
                    __builder5.AddAttribute(102, "class", "d-flex align-center justify-space-between mb-3");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(103);
                    __builder5.AddComponentParameter(104, "Typo", global::MudBlazor.Typo.subtitle2);
                    __builder5.AddComponentParameter(105, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(106, "Style", "text-transform:uppercase;letter-spacing:0.06em;font-size:0.68rem;font-weight:700;");
                    __builder5.AddAttribute(107, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // The third card counts accounts whose MFA is off, using the
                        // _mfaNonCompliant field rather than a list count. Its caption ties the
                        // number to admin accounts.
                        __builder6.AddContent(108, "MFA Disabled");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(109, "\r\n                ");
                    __builder5.OpenElement(110, "div");
                    __builder5.AddAttribute(111, "class", "solrovex-stat-icon");
                    // The orange tint pairs with the icon colour E65100: 230, 81, 0 in decimal, at
                    // alpha 0.1.
                    __builder5.AddAttribute(112, "style", "background:rgba(230,81,0,0.1);");
                    __builder5.OpenComponent<global::MudBlazor.MudIcon>(113);
                    __builder5.AddComponentParameter(114, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 1H9c-1.1 0-2 .9-2 2v3h2V4h10v16H9v-2H7v3c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-2-2-2zm-8.2 10V9.5C10.8 8.1 9.4 7 8 7S5.2 8.1 5.2 9.5V11c-.6 0-1.2.6-1.2 1.2v3.5c0 .7.6 1.3 1.2 1.3h5.5c.7 0 1.3-.6 1.3-1.2v-3.5c0-.7-.6-1.3-1.2-1.3zm-1.3 0h-3V9.5c0-.8.7-1.3 1.5-1.3s1.5.5 1.5 1.3V11z\"/>");
                    __builder5.AddComponentParameter(115, "Style", "color:#E65100;font-size:20px;");
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    __builder5.CloseElement();
                    __builder5.AddMarkupContent(116, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(117);
                    __builder5.AddComponentParameter(118, "Typo", global::MudBlazor.Typo.h4);
                    __builder5.AddComponentParameter(119, "Style", "font-weight:700;letter-spacing:-0.02em;");
                    // This is the one stat card whose number changes colour. Any value above zero
                    // turns it Error red, and zero turns it Success green. For example,
                    // _mfaNonCompliant = 0 renders a green 0, while 2 renders a red 2. A negative
                    // value would also fall to the green branch.
                    __builder5.AddComponentParameter(120, "Color", _mfaNonCompliant > 0 ? global::MudBlazor.Color.Error : global::MudBlazor.Color.Success);
                    __builder5.AddAttribute(121, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(122, _mfaNonCompliant);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(123, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(124);
                    __builder5.AddComponentParameter(125, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(126, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(127, "Class", "mt-1");
                    __builder5.AddAttribute(128, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(129, "admin accounts");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(130, "\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudItem>(131);
            __builder3.AddComponentParameter(132, "xs", 12);
            __builder3.AddComponentParameter(133, "sm", 6);
            __builder3.AddComponentParameter(134, "md", 3);
            __builder3.AddAttribute(135, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(136);
                __builder4.AddComponentParameter(137, "Elevation", 0);
                __builder4.AddComponentParameter(138, "Class", "pa-4 solrovex-stat-card solrovex-stat-accent-teal");
                __builder4.AddComponentParameter(139, "Style", "border:1px solid var(--mud-palette-divider)");
                __builder4.AddAttribute(140, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenElement(141, "div");
                    __builder5.AddAttribute(142, "class", "d-flex align-center justify-space-between mb-3");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(143);
                    __builder5.AddComponentParameter(144, "Typo", global::MudBlazor.Typo.subtitle2);
                    __builder5.AddComponentParameter(145, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(146, "Style", "text-transform:uppercase;letter-spacing:0.06em;font-size:0.68rem;font-weight:700;");
                    __builder5.AddAttribute(147, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // The label states a 24-hour window, but the number is only the Count of
                        // _recentSecurityEvents, the list the Security Events tab displays. Any
                        // time limit comes from however that list is filled, not from this code.
                        __builder6.AddContent(148, "Events (24h)");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(149, "\r\n                ");
                    __builder5.OpenElement(150, "div");
                    __builder5.AddAttribute(151, "class", "solrovex-stat-icon");
                    // The teal tint matches the icon colour 00695C: 0, 105, 92 in decimal, at 10%
                    // opacity.
                    __builder5.AddAttribute(152, "style", "background:rgba(0,105,92,0.1);");
                    __builder5.OpenComponent<global::MudBlazor.MudIcon>(153);
                    __builder5.AddComponentParameter(154, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 10H7v2h10v-2zm2-7h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zm-5-5H7v2h7v-2z\"/>");
                    __builder5.AddComponentParameter(155, "Style", "color:#00695C;font-size:20px;");
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    __builder5.CloseElement();
                    __builder5.AddMarkupContent(156, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(157);
                    __builder5.AddComponentParameter(158, "Typo", global::MudBlazor.Typo.h4);
                    __builder5.AddComponentParameter(159, "Style", "font-weight:700;letter-spacing:-0.02em;");
                    __builder5.AddAttribute(160, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // As with the other counts, AddContent receives an int and renders it as
                        // text. This card has no colour rule, so it stays in the default
                        // typography colour whatever the value.
                        __builder6.AddContent(161, _recentSecurityEvents.Count);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(162, "\r\n            ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(163);
                    __builder5.AddComponentParameter(164, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(165, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(166, "Class", "mt-1");
                    __builder5.AddAttribute(167, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(168, "security events");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(169, "\r\n\r\n");
        // The five tabs share one MudTabs with elevation 1, rounded corners and pa-4 padding
        // applied to every panel through PanelClass. Tab order follows the order the MudTabPanel
        // components are opened below.
        __builder2.OpenComponent<global::MudBlazor.MudTabs>(170);
        __builder2.AddComponentParameter(171, "Elevation", 1);
        __builder2.AddComponentParameter(172, "Rounded", true);
        __builder2.AddComponentParameter(173, "PanelClass", "pa-4");
        __builder2.AddAttribute(174, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            __builder3.OpenComponent<global::MudBlazor.MudTabPanel>(175);
            __builder3.AddComponentParameter(176, "Text", "Active Sessions");
            // The tab icon reuses the same SVG path string as the Active Sessions stat card.
            // Changing one does not change the other, since each is its own literal.
            __builder3.AddComponentParameter(177, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>");
            __builder3.AddAttribute(178, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                // The outlined error-coloured button above the sessions table invokes
                // KillAllSessionsAsync. Its mb-3 class separates it from the table.
                __builder4.OpenComponent<global::MudBlazor.MudButton>(179);
                __builder4.AddComponentParameter(180, "Variant", global::MudBlazor.Variant.Outlined);
                __builder4.AddComponentParameter(181, "Color", global::MudBlazor.Color.Error);
                __builder4.AddComponentParameter(182, "Class", "mb-3");
                // EventCallback.Factory.Create with this as receiver makes ComponentBase handle
                // the event. It calls KillAllSessionsAsync, re-renders, and, because the delegate
                // returns a Task, re-renders again once that Task completes. Updated session lists
                // appear without an explicit StateHasChanged in this markup.
                __builder4.AddComponentParameter(183, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<global::System.Threading.Tasks.Task>(KillAllSessionsAsync)));
                __builder4.AddComponentParameter(184, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 7l-1.41 1.41L18.17 11H8v2h10.17l-2.58 2.58L17 17l5-5zM4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z\"/>");
                __builder4.AddAttribute(185, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddMarkupContent(186, "\r\n            Force Logout All Users\r\n        ");
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(187, "\r\n        ");
                // The sessions table is typed to ActiveSession and bound to _activeSessions. Hover
                // highlights the row under the pointer and Striped alternates row shading. When
                // the list has no items, the NoRecordsContent fragment is shown in place of rows.
                __builder4.OpenComponent<global::MudBlazor.MudTable<SelneVex.Models.ActiveSession>>(188);
                __builder4.AddComponentParameter(189, "Items", _activeSessions);
                __builder4.AddComponentParameter(190, "Hover", true);
                __builder4.AddComponentParameter(191, "Striped", true);
                // The header declares six columns. RowTemplate below emits exactly six MudTd cells
                // in the same order, so adding, removing or moving a column means changing both
                // fragments together. Otherwise headings and values drift apart.
                __builder4.AddAttribute(192, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(193);
                    __builder5.AddAttribute(194, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(195, "User");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(196, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(197);
                    __builder5.AddAttribute(198, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(199, "IP");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(200, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(201);
                    __builder5.AddAttribute(202, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(203, "Started");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(204, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(205);
                    __builder5.AddAttribute(206, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(207, "Last Activity");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(208, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(209);
                    __builder5.AddAttribute(210, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(211, "MFA");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(212, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(213);
                    __builder5.AddAttribute(214, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(215, "Actions");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                // RowTemplate is a RenderFragment of ActiveSession that MudTable invokes once per
                // item, passing the item as context. Every lambda inside the row closes over that
                // row's own context, which is how each Kill button targets its own session.
                __builder4.AddAttribute(216, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<SelneVex.Models.ActiveSession>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(217);
                    // DataLabel supplies the caption MudTable shows beside the value when it
                    // switches rows to its stacked, card-style layout on narrow screens. On wide
                    // screens the header row gives the column name instead.
                    __builder5.AddComponentParameter(218, "DataLabel", "User");
                    __builder5.AddAttribute(219, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // The user cell looks up context.UserId in _userNames. On a hit it shows
                        // the mapped display name, and on a miss it falls back to the raw UserId.
                        // A session for a user missing from the map still renders, just with the
                        // identifier instead of a name.
                        __builder6.AddContent(220, _userNames.TryGetValue(context.UserId, out var name) ? name : context.UserId);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(221, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(222);
                    __builder5.AddComponentParameter(223, "DataLabel", "IP");
                    __builder5.AddAttribute(224, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(225, context.IpAddress);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(226, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(227);
                    __builder5.AddComponentParameter(228, "DataLabel", "Started");
                    __builder5.AddAttribute(229, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Start time is converted with ToLocalTime and printed as a 24-hour date
                        // and minute without seconds. The displayed zone is that of the process
                        // doing the rendering, not the browser's.
                        __builder6.AddContent(230, context.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(231, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(232);
                    __builder5.AddComponentParameter(233, "DataLabel", "Activity");
                    __builder5.AddAttribute(234, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Last activity prints only the time of day with seconds. A session whose
                        // last activity was on an earlier day shows just a clock time, with
                        // nothing to mark the day change.
                        __builder6.AddContent(235, context.LastActivityAt.ToLocalTime().ToString("HH:mm:ss"));
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(236, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(237);
                    __builder5.AddComponentParameter(238, "DataLabel", "MFA");
                    __builder5.AddAttribute(239, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudIcon>(240);
                        // MfaPassed picks both icon and colour: true gives the first path string
                        // in Success green, false gives the second in Warning. Size is fixed at
                        // Small so the icon fits the row height.
                        __builder6.AddComponentParameter(241, "Icon", context.MfaPassed ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>");
                        __builder6.AddComponentParameter(242, "Color", context.MfaPassed ? global::MudBlazor.Color.Success : global::MudBlazor.Color.Warning);
                        __builder6.AddComponentParameter(243, "Size", global::MudBlazor.Size.Small);
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(244, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(245);
                    __builder5.AddComponentParameter(246, "DataLabel", "Actions");
                    __builder5.AddAttribute(247, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudButton>(248);
                        __builder6.AddComponentParameter(249, "Size", global::MudBlazor.Size.Small);
                        __builder6.AddComponentParameter(250, "Color", global::MudBlazor.Color.Error);
                        __builder6.AddComponentParameter(251, "Variant", global::MudBlazor.Variant.Outlined);
                        // Each Kill button's lambda captures context.SessionId for its row and
                        // returns the Task from KillSessionAsync. The same receiver rule applies:
                        // the component re-renders when that Task finishes.
                        __builder6.AddComponentParameter(252, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => KillSessionAsync(context.SessionId)));
                        __builder6.AddAttribute(253, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.AddMarkupContent(254, "\r\n                        Kill\r\n                    ");
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                // NoRecordsContent replaces the body when the table has no items. Here it is a
                // single line of fixed text.
                __builder4.AddAttribute(255, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(256);
                    __builder5.AddAttribute(257, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(258, "No active sessions.");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(259, "\r\n\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudTabPanel>(260);
            __builder3.AddComponentParameter(261, "Text", "Blocked IPs");
            __builder3.AddComponentParameter(262, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>");
            __builder3.AddAttribute(263, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                // The blocked-IP table binds _blockedIps with the same hover and striped options.
                // Its five header columns match the five cells in RowTemplate one to one.
                __builder4.OpenComponent<global::MudBlazor.MudTable<SelneVex.Models.BlockedIp>>(264);
                __builder4.AddComponentParameter(265, "Items", _blockedIps);
                __builder4.AddComponentParameter(266, "Hover", true);
                __builder4.AddComponentParameter(267, "Striped", true);
                __builder4.AddAttribute(268, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(269);
                    __builder5.AddAttribute(270, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(271, "IP Address");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(272, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(273);
                    __builder5.AddAttribute(274, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(275, "Reason");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(276, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(277);
                    __builder5.AddAttribute(278, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(279, "Blocked At");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(280, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(281);
                    __builder5.AddAttribute(282, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(283, "Expires");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(284, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(285);
                    __builder5.AddAttribute(286, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(287, "Actions");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(288, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<SelneVex.Models.BlockedIp>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(289);
                    __builder5.AddComponentParameter(290, "DataLabel", "IP");
                    __builder5.AddAttribute(291, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(292, context.IpAddress);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(293, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(294);
                    __builder5.AddComponentParameter(295, "DataLabel", "Reason");
                    __builder5.AddAttribute(296, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Reason is added with AddContent, so any text stored there is
                        // HTML-encoded and shows literally rather than being interpreted as
                        // markup.
                        __builder6.AddContent(297, context.Reason);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(298, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(299);
                    __builder5.AddComponentParameter(300, "DataLabel", "Blocked");
                    __builder5.AddAttribute(301, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // BlockedAt uses the same local-time, date-and-minute format as the
                        // session start column.
                        __builder6.AddContent(302, context.BlockedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(303, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(304);
                    __builder5.AddComponentParameter(305, "DataLabel", "Expires");
                    __builder5.AddAttribute(306, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // When ExpiresAt is null the null-conditional chain yields null, and the
                        // fallback prints "Permanent". Otherwise only the local date is shown. A
                        // block that ends later today shows today's date with no time of day.
                        __builder6.AddContent(307, context.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "Permanent");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(308, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(309);
                    __builder5.AddComponentParameter(310, "DataLabel", "Actions");
                    __builder5.AddAttribute(311, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudButton>(312);
                        __builder6.AddComponentParameter(313, "Size", global::MudBlazor.Size.Small);
                        __builder6.AddComponentParameter(314, "Color", global::MudBlazor.Color.Success);
                        __builder6.AddComponentParameter(315, "Variant", global::MudBlazor.Variant.Outlined);
                        // Unblock passes context.Id, the record's identifier, rather than the IP
                        // string. The handler receives the record key. Success colour marks the
                        // button as the releasing action, in contrast with the red Kill and Block
                        // buttons elsewhere.
                        __builder6.AddComponentParameter(316, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UnblockIpAsync(context.Id)));
                        __builder6.AddAttribute(317, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.AddMarkupContent(318, "\r\n                        Unblock\r\n                    ");
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(319, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(320);
                    __builder5.AddAttribute(321, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(322, "No blocked IPs.");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(323, "\r\n\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudTabPanel>(324);
            __builder3.AddComponentParameter(325, "Text", "Security Events");
            __builder3.AddComponentParameter(326, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
            __builder3.AddAttribute(327, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                // The events table binds _recentSecurityEvents of EventLog and has four columns:
                // time, type chip, source and message, in that order in both header and row.
                __builder4.OpenComponent<global::MudBlazor.MudTable<SelneVex.Models.EventLog>>(328);
                __builder4.AddComponentParameter(329, "Items", _recentSecurityEvents);
                __builder4.AddComponentParameter(330, "Hover", true);
                __builder4.AddComponentParameter(331, "Striped", true);
                __builder4.AddAttribute(332, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(333);
                    __builder5.AddAttribute(334, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(335, "Time");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(336, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(337);
                    __builder5.AddAttribute(338, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(339, "Type");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(340, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(341);
                    __builder5.AddAttribute(342, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(343, "Source");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(344, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(345);
                    __builder5.AddAttribute(346, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(347, "Message");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(348, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<SelneVex.Models.EventLog>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(349);
                    __builder5.AddComponentParameter(350, "DataLabel", "Time");
                    __builder5.AddAttribute(351, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Event timestamps include seconds, unlike the session and block columns,
                        // and are converted to local time in the same way.
                        __builder6.AddContent(352, context.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(353, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(354);
                    __builder5.AddComponentParameter(355, "DataLabel", "Type");
                    __builder5.AddAttribute(356, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(357);
                        // GetTypeColor maps the event type to a chip colour, and the chip text is
                        // the same EventType value. Two events with the same type therefore render
                        // identical chips.
                        __builder6.AddComponentParameter(358, "Color", GetTypeColor(context.EventType));
                        __builder6.AddComponentParameter(359, "Size", global::MudBlazor.Size.Small);
                        __builder6.AddAttribute(360, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.AddContent(361, context.EventType);
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(362, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(363);
                    __builder5.AddComponentParameter(364, "DataLabel", "Source");
                    __builder5.AddAttribute(365, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(366, context.Source);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(367, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(368);
                    __builder5.AddComponentParameter(369, "DataLabel", "Message");
                    __builder5.AddAttribute(370, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Message goes through AddContent and is HTML-encoded. Switching it to
                        // AddMarkupContent would make stored message text render as live HTML.
                        __builder6.AddContent(371, context.Message);
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(372, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(373);
                    __builder5.AddAttribute(374, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(375, "No security events.");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(376, "\r\n\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudTabPanel>(377);
            __builder3.AddComponentParameter(378, "Text", "DDoS Protection");
            __builder3.AddComponentParameter(379, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>");
            // The DDoS panel body is a single fragment that branches on _ddosSettings. Everything
            // in the else branch reads _ddosSettings, _ddosStats, _kernel and _topTalkers directly
            // with no null checks. Those fields must already hold values whenever _ddosSettings is
            // non-null.
            __builder3.AddAttribute(380, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
         if (_ddosSettings == null)
        {
                // While _ddosSettings is null, only an indeterminate spinner renders. No
                // parameters, stats, table or hardening section appears until that field is
                // assigned and the component renders again.
                __builder4.OpenComponent<global::MudBlazor.MudProgressCircular>(381);
                __builder4.AddComponentParameter(382, "Indeterminate", true);
                __builder4.CloseComponent();
        }
        else
        {
                // The explanatory alert is static. The bold phrase is emitted with
                // AddMarkupContent, which inserts the string as raw HTML. That is acceptable only
                // because the string is a fixed literal, never data.
                __builder4.OpenComponent<global::MudBlazor.MudAlert>(383);
                __builder4.AddComponentParameter(384, "Severity", global::MudBlazor.Severity.Info);
                __builder4.AddComponentParameter(385, "Dense", true);
                __builder4.AddComponentParameter(386, "Class", "mb-4");
                __builder4.AddAttribute(387, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddMarkupContent(388, "\r\n                In-panel protection covers ");
                    __builder5.AddMarkupContent(389, "<b>application-layer (L7)</b> floods — HTTP floods, slow-loris and\r\n                4xx storms — and auto-blocks offenders via the firewall. Volumetric (L3/L4) attacks still\r\n                require upstream scrubbing; use the kernel-hardening panel below for the host-level levers.\r\n            ");
                }
                ));
                __builder4.CloseComponent();
                // The four engine stat cards use xs 6 and sm 3: two per row on phones (12 / 6) and
                // all four in one row from sm upward (12 / 3).
                __builder4.OpenComponent<global::MudBlazor.MudGrid>(390);
                __builder4.AddComponentParameter(391, "Class", "mb-4");
                __builder4.AddAttribute(392, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(393);
                    __builder5.AddComponentParameter(394, "xs", 6);
                    __builder5.AddComponentParameter(395, "sm", 3);
                    __builder5.AddAttribute(396, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(397);
                        __builder6.AddAttribute(398, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(399);
                            __builder7.AddAttribute(400, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(401);
                                __builder8.AddComponentParameter(402, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(403, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(404, "Engine");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(405, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudChip<string>>(406);
                                // The Engine chip reads _ddosStats.Enabled, not the Enabled switch
                                // in _ddosSettings below. Flipping the switch changes only the
                                // in-memory settings, so the chip keeps showing the old engine
                                // state until the settings are saved and _ddosStats is refreshed.
                                __builder8.AddComponentParameter(407, "Color", _ddosStats.Enabled ? global::MudBlazor.Color.Success : global::MudBlazor.Color.Default);
                                __builder8.AddComponentParameter(408, "Size", global::MudBlazor.Size.Small);
                                __builder8.AddAttribute(409, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(410, _ddosStats.Enabled ? "Running" : "Disabled");
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(411, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(412);
                    __builder5.AddComponentParameter(413, "xs", 6);
                    __builder5.AddComponentParameter(414, "sm", 3);
                    __builder5.AddAttribute(415, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(416);
                        __builder6.AddAttribute(417, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(418);
                            __builder7.AddAttribute(419, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(420);
                                __builder8.AddComponentParameter(421, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(422, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(423, "Tracked IPs");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(424, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(425);
                                __builder8.AddComponentParameter(426, "Typo", global::MudBlazor.Typo.h4);
                                __builder8.AddAttribute(427, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    // Tracked IPs is shown as a bare number with no colour rule.
                                    __builder9.AddContent(428, _ddosStats.TrackedIps);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(429, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(430);
                    __builder5.AddComponentParameter(431, "xs", 6);
                    __builder5.AddComponentParameter(432, "sm", 3);
                    __builder5.AddAttribute(433, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(434);
                        __builder6.AddAttribute(435, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(436);
                            __builder7.AddAttribute(437, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(438);
                                __builder8.AddComponentParameter(439, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(440, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(441, "Throttled now");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(442, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(443);
                                __builder8.AddComponentParameter(444, "Typo", global::MudBlazor.Typo.h4);
                                // Throttled now turns Warning as soon as the count is above zero,
                                // for example 1 or more, and stays Default at 0.
                                __builder8.AddComponentParameter(445, "Color", _ddosStats.CurrentlyThrottled > 0 ? global::MudBlazor.Color.Warning : global::MudBlazor.Color.Default);
                                __builder8.AddAttribute(446, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(447, _ddosStats.CurrentlyThrottled);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(448, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(449);
                    __builder5.AddComponentParameter(450, "xs", 6);
                    __builder5.AddComponentParameter(451, "sm", 3);
                    __builder5.AddAttribute(452, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(453);
                        __builder6.AddAttribute(454, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(455);
                            __builder7.AddAttribute(456, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(457);
                                __builder8.AddComponentParameter(458, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(459, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(460, "Total auto-blocks");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(461, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(462);
                                __builder8.AddComponentParameter(463, "Typo", global::MudBlazor.Typo.h4);
                                // Total auto-blocks uses Error for any positive count and Default
                                // at zero, following the same threshold rule as the throttle card
                                // but with a stronger colour.
                                __builder8.AddComponentParameter(464, "Color", _ddosStats.TotalBlocks > 0 ? global::MudBlazor.Color.Error : global::MudBlazor.Color.Default);
                                __builder8.AddAttribute(465, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(466, _ddosStats.TotalBlocks);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
                // The outlined Parameters panel holds every editable DDoS setting, the whitelist
                // editor, the save and self-test buttons and the self-test output. All inputs
                // write into the _ddosSettings object itself.
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(467);
                __builder4.AddComponentParameter(468, "Class", "pa-4 mb-4");
                __builder4.AddComponentParameter(469, "Elevation", 0);
                __builder4.AddComponentParameter(470, "Outlined", true);
                __builder4.AddAttribute(471, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(472);
                    __builder5.AddComponentParameter(473, "Typo", global::MudBlazor.Typo.h6);
                    __builder5.AddComponentParameter(474, "Class", "mb-3");
                    __builder5.AddAttribute(475, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(476, "Parameters");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(477, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudGrid>(478);
                    __builder5.AddAttribute(479, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(480);
                        __builder6.AddComponentParameter(481, "xs", 12);
                        __builder6.AddComponentParameter(482, "sm", 6);
                        __builder6.AddComponentParameter(483, "md", 4);
                        __builder6.AddAttribute(484, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // Value plus ValueChanged forms a two-way binding.
                            // CreateInferredEventCallback wraps the setter lambda, so toggling
                            // writes the new bool into _ddosSettings.Enabled, and the component
                            // then re-renders with it. Nothing here persists the change; that is
                            // left to the Save Parameters handler.
                            __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(485);
                            __builder7.AddComponentParameter(486, "Color", global::MudBlazor.Color.Primary);
                            __builder7.AddComponentParameter(487, "Label", "Protection enabled");
                            __builder7.AddComponentParameter(488, "Value", _ddosSettings.Enabled);
                            __builder7.AddComponentParameter(489, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.Enabled = __value, _ddosSettings.Enabled)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(490, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(491);
                        __builder6.AddComponentParameter(492, "xs", 12);
                        __builder6.AddComponentParameter(493, "sm", 6);
                        __builder6.AddComponentParameter(494, "md", 4);
                        __builder6.AddAttribute(495, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // BlockImmediately is bound in the same way as Enabled and only
                            // updates the in-memory settings object. The Error colour sets it
                            // apart visually from the primary-coloured Enabled switch.
                            __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(496);
                            __builder7.AddComponentParameter(497, "Color", global::MudBlazor.Color.Error);
                            __builder7.AddComponentParameter(498, "Label", "Block immediately (skip throttle)");
                            __builder7.AddComponentParameter(499, "Value", _ddosSettings.BlockImmediately);
                            __builder7.AddComponentParameter(500, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.BlockImmediately = __value, _ddosSettings.BlockImmediately)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(501, "\r\n                    ");
                        // This grid item has no content and exists only to take up space. At md
                        // each item spans 4 of 12 columns, three per row. The two switches plus
                        // this blank fill the first row, so the seven numeric fields start a new
                        // row and lay out as 3, 3 and 1.
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(502);
                        __builder6.AddComponentParameter(503, "xs", 12);
                        __builder6.AddComponentParameter(504, "sm", 6);
                        __builder6.AddComponentParameter(505, "md", 4);
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(506, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(507);
                        __builder6.AddComponentParameter(508, "xs", 12);
                        __builder6.AddComponentParameter(509, "sm", 6);
                        __builder6.AddComponentParameter(510, "md", 4);
                        __builder6.AddAttribute(511, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // Min 1 stops the spin control and validation from going below one
                            // request. No Max is set, so the upper bound is whatever an int holds.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(512);
                            __builder7.AddComponentParameter(513, "Min", 1);
                            __builder7.AddComponentParameter(514, "Label", "Max requests / window");
                            __builder7.AddComponentParameter(515, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(516, "Value", _ddosSettings.RequestsPerWindow);
                            __builder7.AddComponentParameter(517, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.RequestsPerWindow = __value, _ddosSettings.RequestsPerWindow)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(518, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(519);
                        __builder6.AddComponentParameter(520, "xs", 12);
                        __builder6.AddComponentParameter(521, "sm", 6);
                        __builder6.AddComponentParameter(522, "md", 4);
                        __builder6.AddAttribute(523, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // The window is limited to between 1 and 300 seconds in this control.
                            // Those bounds exist only in the UI field, so a value set any other
                            // way is not limited by this markup.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(524);
                            __builder7.AddComponentParameter(525, "Min", 1);
                            __builder7.AddComponentParameter(526, "Max", 300);
                            __builder7.AddComponentParameter(527, "Label", "Window (seconds)");
                            __builder7.AddComponentParameter(528, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(529, "Value", _ddosSettings.WindowSeconds);
                            __builder7.AddComponentParameter(530, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.WindowSeconds = __value, _ddosSettings.WindowSeconds)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(531, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(532);
                        __builder6.AddComponentParameter(533, "xs", 12);
                        __builder6.AddComponentParameter(534, "sm", 6);
                        __builder6.AddComponentParameter(535, "md", 4);
                        __builder6.AddAttribute(536, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(537);
                            __builder7.AddComponentParameter(538, "Min", 1);
                            __builder7.AddComponentParameter(539, "Label", "Max concurrent connections / IP");
                            __builder7.AddComponentParameter(540, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(541, "Value", _ddosSettings.ConcurrentConnLimit);
                            __builder7.AddComponentParameter(542, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.ConcurrentConnLimit = __value, _ddosSettings.ConcurrentConnLimit)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(543, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(544);
                        __builder6.AddComponentParameter(545, "xs", 12);
                        __builder6.AddComponentParameter(546, "sm", 6);
                        __builder6.AddComponentParameter(547, "md", 4);
                        __builder6.AddAttribute(548, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // This is the only double-valued DDoS field. The range is 0.1 to 1.0
                            // and each spin step moves 0.05. For example, starting at 0.30 one
                            // step up gives 0.35, and ten steps up from 0.50 reach the 1.0
                            // ceiling.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<double>>(549);
                            __builder7.AddComponentParameter(550, "Min", 0.1);
                            __builder7.AddComponentParameter(551, "Max", 1.0);
                            __builder7.AddComponentParameter(552, "Step", 0.05);
                            __builder7.AddComponentParameter(553, "Label", "4xx ratio threshold");
                            __builder7.AddComponentParameter(554, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(555, "Value", _ddosSettings.Error4xxRatioThreshold);
                            __builder7.AddComponentParameter(556, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.Error4xxRatioThreshold = __value, _ddosSettings.Error4xxRatioThreshold)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(557, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(558);
                        __builder6.AddComponentParameter(559, "xs", 12);
                        __builder6.AddComponentParameter(560, "sm", 6);
                        __builder6.AddComponentParameter(561, "md", 4);
                        __builder6.AddAttribute(562, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // Retry-After is bounded to 1 through 3600 seconds, so the longest
                            // value this field accepts is one hour.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(563);
                            __builder7.AddComponentParameter(564, "Min", 1);
                            __builder7.AddComponentParameter(565, "Max", 3600);
                            __builder7.AddComponentParameter(566, "Label", "Throttle Retry-After (s)");
                            __builder7.AddComponentParameter(567, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(568, "Value", _ddosSettings.ThrottleRetryAfterSeconds);
                            __builder7.AddComponentParameter(569, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.ThrottleRetryAfterSeconds = __value, _ddosSettings.ThrottleRetryAfterSeconds)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(570, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(571);
                        __builder6.AddComponentParameter(572, "xs", 12);
                        __builder6.AddComponentParameter(573, "sm", 6);
                        __builder6.AddComponentParameter(574, "md", 4);
                        __builder6.AddAttribute(575, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // FirewallBlockAfterOffenses must be at least 1 and has no upper bound
                            // in this field.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(576);
                            __builder7.AddComponentParameter(577, "Min", 1);
                            __builder7.AddComponentParameter(578, "Label", "Block after N offenses");
                            __builder7.AddComponentParameter(579, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(580, "Value", _ddosSettings.FirewallBlockAfterOffenses);
                            __builder7.AddComponentParameter(581, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.FirewallBlockAfterOffenses = __value, _ddosSettings.FirewallBlockAfterOffenses)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(582, "\r\n                    ");
                        __builder6.OpenComponent<global::MudBlazor.MudItem>(583);
                        __builder6.AddComponentParameter(584, "xs", 12);
                        __builder6.AddComponentParameter(585, "sm", 6);
                        __builder6.AddComponentParameter(586, "md", 4);
                        __builder6.AddAttribute(587, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // Block duration is in minutes with a floor of 1 and no ceiling set
                            // here.
                            __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(588);
                            __builder7.AddComponentParameter(589, "Min", 1);
                            __builder7.AddComponentParameter(590, "Label", "Block duration (minutes)");
                            __builder7.AddComponentParameter(591, "Variant", global::MudBlazor.Variant.Outlined);
                            __builder7.AddComponentParameter(592, "Value", _ddosSettings.BlockMinutes);
                            __builder7.AddComponentParameter(593, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _ddosSettings.BlockMinutes = __value, _ddosSettings.BlockMinutes)));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(594, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudDivider>(595);
                    __builder5.AddComponentParameter(596, "Class", "my-4");
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(597, "\r\n                ");
                    // The whitelist subheading and caption are static. The caption's code element
                    // is inserted as raw markup from a fixed literal.
                    __builder5.OpenComponent<global::MudBlazor.MudText>(598);
                    __builder5.AddComponentParameter(599, "Typo", global::MudBlazor.Typo.subtitle1);
                    __builder5.AddAttribute(600, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(601, "Whitelisted IPs (never throttled or blocked)");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(602, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(603);
                    __builder5.AddComponentParameter(604, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddAttribute(605, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(606, "\r\n                    Single IPs or CIDR ranges (IPv4/IPv6). Admin IPs from ");
                        __builder6.AddMarkupContent(607, "<code>Security:AdminAllowedIPs</code> are always\r\n                    exempt in addition to these. Whitelisting an IP also lifts any active block on it.\r\n                ");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(608, "\r\n                ");
                    __builder5.OpenElement(609, "div");
                    __builder5.AddAttribute(610, "class", "d-flex gap-2 align-center mt-2");
                    __builder5.AddAttribute(611, "style", "max-width:480px;");
                    // The entry field binds to _newWhitelistIp, a plain string on the component
                    // rather than part of the settings object. Typing changes only that field
                    // until the Add button hands it to AddWhitelistIp.
                    __builder5.OpenComponent<global::MudBlazor.MudTextField<string>>(612);
                    __builder5.AddComponentParameter(613, "Label", "IP or CIDR");
                    __builder5.AddComponentParameter(614, "Placeholder", "e.g. 203.0.113.10 or 203.0.113.0/24");
                    __builder5.AddComponentParameter(615, "Variant", global::MudBlazor.Variant.Outlined);
                    __builder5.AddComponentParameter(616, "Margin", global::MudBlazor.Margin.Dense);
                    __builder5.AddComponentParameter(617, "Value", _newWhitelistIp);
                    __builder5.AddComponentParameter(618, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newWhitelistIp = __value, _newWhitelistIp)));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(619, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudButton>(620);
                    __builder5.AddComponentParameter(621, "Variant", global::MudBlazor.Variant.Outlined);
                    __builder5.AddComponentParameter(622, "Color", global::MudBlazor.Color.Primary);
                    __builder5.AddComponentParameter(623, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                    // AddWhitelistIp is wrapped as an Action, so it runs synchronously. The
                    // component re-renders once it returns, which is when any new chip appears
                    // below.
                    __builder5.AddComponentParameter(624, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(AddWhitelistIp)));
                    __builder5.AddAttribute(625, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(626, "Add");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    // The chip set renders only when the whitelist has at least one entry. With an
                    // empty list, the save button row follows the input row directly and the save
                    // reminder caption is omitted. Whitelist is read without a null check, so it
                    // must be an actual collection.
                    if (_ddosSettings.Whitelist.Count > 0)
                    {
                        __builder5.OpenComponent<global::MudBlazor.MudChipSet<string>>(627);
                        __builder5.AddComponentParameter(628, "Class", "mt-2");
                        __builder5.AddAttribute(629, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                             // ToList makes a copy before looping, so the loop walks a snapshot
                             // rather than the live collection. Since C# 5, each foreach iteration
                             // gets a fresh wip variable, and each chip's close lambda therefore
                             // removes its own entry, not the last one.
                             foreach (var wip in _ddosSettings.Whitelist.ToList())
                            {
                                __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(630);
                                __builder6.AddComponentParameter(631, "Text", wip);
                                __builder6.AddComponentParameter(632, "Color", global::MudBlazor.Color.Success);
                                // Every chip here shares sequence number 630, and no key is set.
                                // The diff matches chips by position. Removing one entry shifts
                                // the chips after it into the earlier slots, and those components
                                // receive new Text and OnClose values.
                                __builder6.AddComponentParameter(633, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::MudBlazor.MudChip<string>>(this, new System.Action(() => RemoveWhitelistIp(wip))));
                                __builder6.CloseComponent();
                            }
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(634, "\r\n                    ");
                        // This caption appears only while at least one whitelist chip is shown. It
                        // reminds the user that adds and removals are held in memory until Save
                        // Parameters runs.
                        __builder5.OpenComponent<global::MudBlazor.MudText>(635);
                        __builder5.AddComponentParameter(636, "Typo", global::MudBlazor.Typo.caption);
                        __builder5.AddComponentParameter(637, "Class", "mt-1");
                        __builder5.AddAttribute(638, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.AddContent(639, "Click ");
                            __builder6.AddMarkupContent(640, "<b>Save Parameters</b> to persist the whitelist.");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    __builder5.OpenElement(641, "div");
                    __builder5.AddAttribute(642, "class", "mt-3 d-flex gap-2");
                    __builder5.OpenComponent<global::MudBlazor.MudButton>(643);
                    __builder5.AddComponentParameter(644, "Variant", global::MudBlazor.Variant.Filled);
                    __builder5.AddComponentParameter(645, "Color", global::MudBlazor.Color.Primary);
                    __builder5.AddComponentParameter(646, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                    // SaveDdosSettingsAsync is the path that takes the in-memory _ddosSettings,
                    // including switches, numbers and whitelist, beyond this component. Its Task
                    // is awaited by the event system before the final re-render.
                    __builder5.AddComponentParameter(647, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<global::System.Threading.Tasks.Task>(SaveDdosSettingsAsync)));
                    __builder5.AddAttribute(648, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(649, "\r\n                        Save Parameters\r\n                    ");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(650, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudButton>(651);
                    __builder5.AddComponentParameter(652, "Variant", global::MudBlazor.Variant.Outlined);
                    __builder5.AddComponentParameter(653, "Color", global::MudBlazor.Color.Secondary);
                    __builder5.AddComponentParameter(654, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>");
                    // RunSelfTest is an Action rather than a Func of Task, so it completes
                    // synchronously inside the event dispatch. The re-render that follows is the
                    // first chance for its output to appear.
                    __builder5.AddComponentParameter(655, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(RunSelfTest)));
                    __builder5.AddAttribute(656, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(657, "\r\n                        Run Self-Test\r\n                    ");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    // The results block renders only when _selfTest is non-null. Passed decides
                    // the alert severity: true is Success and false is Warning. The Summary string
                    // goes into the alert as encoded text.
                    if (_selfTest != null)
                    {
                        __builder5.OpenComponent<global::MudBlazor.MudAlert>(658);
                        __builder5.AddComponentParameter(659, "Severity", _selfTest.Passed ? global::MudBlazor.Severity.Success : global::MudBlazor.Severity.Warning);
                        __builder5.AddComponentParameter(660, "Class", "mt-3");
                        __builder5.AddComponentParameter(661, "Dense", true);
                        __builder5.AddAttribute(662, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.AddContent(663, _selfTest.Summary);
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(664, "\r\n                    ");
                        __builder5.OpenComponent<global::MudBlazor.MudPaper>(665);
                        __builder5.AddComponentParameter(666, "Class", "pa-3 mt-2");
                        __builder5.AddComponentParameter(667, "Elevation", 0);
                        __builder5.AddComponentParameter(668, "Outlined", true);
                        __builder5.AddComponentParameter(669, "Style", "font-family:monospace;font-size:0.85rem;");
                        __builder5.AddAttribute(670, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                         // Each entry of Steps becomes its own div inside a monospace panel,
                         // encoded through AddContent. The repeated sequence numbers inside the
                         // loop are matched by position, like the whitelist chips.
                         foreach (var step in _selfTest.Steps)
                        {
                            __builder6.OpenElement(671, "div");
                            __builder6.AddContent(672, step);
                            __builder6.CloseElement();
                        }
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(673, "\r\n                    ");
                        __builder5.OpenComponent<global::MudBlazor.MudText>(674);
                        __builder5.AddComponentParameter(675, "Typo", global::MudBlazor.Typo.caption);
                        __builder5.AddComponentParameter(676, "Class", "mt-1");
                        __builder5.AddAttribute(677, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            // The caption after the self-test output is fixed text from a literal,
                            // inserted as raw markup.
                            __builder6.AddMarkupContent(678, "\r\n                        Simulation only — uses the saved settings and the real breach-detection code, with no live traffic.\r\n                        For an end-to-end test, hit a non-Blazor URL rapidly and watch this IP appear in Top Talkers.\r\n                    ");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                }
                ));
                __builder4.CloseComponent();
                // The Top Talkers heading and table sit below the Parameters panel and reuse the
                // same _ddosSettings null branch, so they also wait for the settings to load.
                __builder4.OpenComponent<global::MudBlazor.MudText>(679);
                __builder4.AddComponentParameter(680, "Typo", global::MudBlazor.Typo.h6);
                __builder4.AddComponentParameter(681, "Class", "mb-2");
                __builder4.AddAttribute(682, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(683, "Top Talkers (live)");
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(684, "\r\n            ");
                // The table binds _topTalkers of DdosLiveStat with six columns. Its bottom margin
                // separates it from the hardening section.
                __builder4.OpenComponent<global::MudBlazor.MudTable<SelneVex.Models.DdosLiveStat>>(685);
                __builder4.AddComponentParameter(686, "Items", _topTalkers);
                __builder4.AddComponentParameter(687, "Hover", true);
                __builder4.AddComponentParameter(688, "Striped", true);
                __builder4.AddComponentParameter(689, "Class", "mb-4");
                __builder4.AddAttribute(690, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(691);
                    __builder5.AddAttribute(692, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(693, "IP Address");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(694, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(695);
                    __builder5.AddAttribute(696, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(697, "Req / window");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(698, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(699);
                    __builder5.AddAttribute(700, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(701, "In-flight");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(702, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(703);
                    __builder5.AddAttribute(704, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(705, "Offenses");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(706, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(707);
                    __builder5.AddAttribute(708, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(709, "Status");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(710, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(711);
                    __builder5.AddAttribute(712, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(713, "Actions");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(714, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<SelneVex.Models.DdosLiveStat>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(715);
                    __builder5.AddComponentParameter(716, "DataLabel", "IP");
                    __builder5.AddAttribute(717, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(718, context.IpAddress);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(719, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(720);
                    __builder5.AddComponentParameter(721, "DataLabel", "Req");
                    __builder5.AddAttribute(722, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // RequestsInWindow, InFlight and Offenses are shown as raw numbers with no
                        // colour thresholds. Only the Status column below is coloured.
                        __builder6.AddContent(723, context.RequestsInWindow);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(724, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(725);
                    __builder5.AddComponentParameter(726, "DataLabel", "In-flight");
                    __builder5.AddAttribute(727, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(728, context.InFlight);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(729, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(730);
                    __builder5.AddComponentParameter(731, "DataLabel", "Offenses");
                    __builder5.AddAttribute(732, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(733, context.Offenses);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(734, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(735);
                    __builder5.AddComponentParameter(736, "DataLabel", "Status");
                    __builder5.AddAttribute(737, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(738);
                        __builder6.AddComponentParameter(739, "Size", global::MudBlazor.Size.Small);
                        // StatusColor maps the status string to a chip colour, and the chip text
                        // is that same status.
                        __builder6.AddComponentParameter(740, "Color", StatusColor(context.Status));
                        __builder6.AddAttribute(741, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.AddContent(742, context.Status);
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(743, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(744);
                    __builder5.AddComponentParameter(745, "DataLabel", "Actions");
                    __builder5.AddAttribute(746, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                         // The Block button appears only when Status differs from the exact string
                         // "Blocked". The comparison is ordinal and case-sensitive: "Throttled"
                         // shows the button, "Blocked" hides it, and a differently cased "blocked"
                         // would still show it.
                         if (context.Status != "Blocked")
                        {
                            __builder6.OpenComponent<global::MudBlazor.MudButton>(747);
                            __builder6.AddComponentParameter(748, "Size", global::MudBlazor.Size.Small);
                            __builder6.AddComponentParameter(749, "Color", global::MudBlazor.Color.Error);
                            __builder6.AddComponentParameter(750, "Variant", global::MudBlazor.Variant.Outlined);
                            // The lambda captures this row's IpAddress and passes it to
                            // ManualBlockAsync. Unlike Unblock on the Blocked IPs tab, blocking
                            // works on the address string, not a record Id.
                            __builder6.AddComponentParameter(751, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ManualBlockAsync(context.IpAddress)));
                            __builder6.AddAttribute(752, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.AddContent(753, "Block");
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                // With no tracked talkers, the table shows a single static line instead of rows.
                __builder4.AddAttribute(754, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(755);
                    __builder5.AddAttribute(756, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(757, "No active traffic being tracked.");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
                __builder4.OpenComponent<global::MudBlazor.MudText>(758);
                __builder4.AddComponentParameter(759, "Typo", global::MudBlazor.Typo.h6);
                __builder4.AddComponentParameter(760, "Class", "mb-2");
                __builder4.AddAttribute(761, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(762, "Windows TCP/IP Hardening (L3/L4)");
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(763, "\r\n            ");
                __builder4.OpenComponent<global::MudBlazor.MudAlert>(764);
                // Hardened picks both alert severity and message: Success with the applied text,
                // or Warning with the not-fully-applied text. Both messages are fixed literals
                // chosen by that one flag.
                __builder4.AddComponentParameter(765, "Severity", _kernel.Hardened ? global::MudBlazor.Severity.Success : global::MudBlazor.Severity.Warning);
                __builder4.AddComponentParameter(766, "Dense", true);
                __builder4.AddComponentParameter(767, "Class", "mb-2");
                __builder4.AddAttribute(768, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(769, _kernel.Hardened ? "Host SYN-flood / ICMP / source-routing hardening is applied." : "Recommended host hardening is NOT fully applied. Some keys are legacy and auto-tuned on modern Windows.");
                    // When _kernel.Error is non-null, a span is appended inside the same alert. It
                    // holds a dash separator from raw markup, followed by the error text, which
                    // AddContent encodes.
                    if (_kernel.Error != null)
                    {
                        __builder5.OpenElement(770, "span");
                        __builder5.AddMarkupContent(771, " — ");
                        __builder5.AddContent(772, _kernel.Error);
                        __builder5.CloseElement();
                    }
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(773, "\r\n            ");
                // The registry table is typed to KeyValuePair of string and string and binds
                // _kernel.Values. Any enumerable of such pairs works, including a dictionary. Key
                // fills the first column and Value the second.
                __builder4.OpenComponent<global::MudBlazor.MudTable<System.Collections.Generic.KeyValuePair<string, string>>>(774);
                __builder4.AddComponentParameter(775, "Items", _kernel.Values);
                __builder4.AddComponentParameter(776, "Striped", true);
                __builder4.AddComponentParameter(777, "Class", "mb-2");
                __builder4.AddAttribute(778, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(779);
                    __builder5.AddAttribute(780, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(781, "Registry value");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(782);
                    __builder5.AddAttribute(783, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(784, "Current");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(785, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<System.Collections.Generic.KeyValuePair<string, string>>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(786);
                    __builder5.AddAttribute(787, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(788, context.Key);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(789, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(790);
                    __builder5.AddAttribute(791, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(792, context.Value);
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(793, "\r\n            ");
                __builder4.OpenComponent<global::MudBlazor.MudButton>(794);
                __builder4.AddComponentParameter(795, "Variant", global::MudBlazor.Variant.Outlined);
                __builder4.AddComponentParameter(796, "Color", global::MudBlazor.Color.Primary);
                __builder4.AddComponentParameter(797, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
                // ApplyHardeningAsync is awaited through the event system. The alert and registry
                // table reflect any change once the component re-renders with updated _kernel
                // data.
                __builder4.AddComponentParameter(798, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<global::System.Threading.Tasks.Task>(ApplyHardeningAsync)));
                __builder4.AddAttribute(799, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddMarkupContent(800, "\r\n                Apply Recommended Hardening\r\n            ");
                }
                ));
                __builder4.CloseComponent();
        }
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(801, "\r\n\r\n    ");
            __builder3.OpenComponent<global::MudBlazor.MudTabPanel>(802);
            __builder3.AddComponentParameter(803, "Text", "Service Floods");
            __builder3.AddComponentParameter(804, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>");
            // The Service Floods tab repeats the DDoS pattern, branching on _sfSettings. The else
            // branch reads _sfStats, _sfSettings and _sfOffenders without null checks, so those
            // must be set whenever _sfSettings is.
            __builder3.AddAttribute(805, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
         if (_sfSettings == null)
        {
                __builder4.OpenComponent<global::MudBlazor.MudProgressCircular>(806);
                __builder4.AddComponentParameter(807, "Indeterminate", true);
                __builder4.CloseComponent();
        }
        else
        {
                // The explanatory alert is built from several raw-markup literals in sequence.
                // Together they form one paragraph with bold port and protocol names.
                __builder4.OpenComponent<global::MudBlazor.MudAlert>(808);
                __builder4.AddComponentParameter(809, "Severity", global::MudBlazor.Severity.Info);
                __builder4.AddComponentParameter(810, "Dense", true);
                __builder4.AddComponentParameter(811, "Class", "mb-4");
                __builder4.AddAttribute(812, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddMarkupContent(813, "\r\n                The HTTP engine on the ");
                    __builder5.AddMarkupContent(814, "<b>DDoS Protection</b> tab already covers ports ");
                    __builder5.AddMarkupContent(815, "<b>80/443</b>.\r\n                This panel extends auto-blocking to the non-HTTP services that run in their own processes —\r\n                ");
                    __builder5.AddMarkupContent(816, "<b>SMTP&nbsp;(25, MailEnable)</b>, ");
                    __builder5.AddMarkupContent(817, "<b>FTP&nbsp;(21)</b> and ");
                    __builder5.AddMarkupContent(818, "<b>DNS&nbsp;(53)</b> — by watching the\r\n                Windows Event Log and DNS performance counters. Offenders are dropped via the same firewall\r\n                block list as HTTP floods.\r\n            ");
                }
                ));
                __builder4.CloseComponent();
                __builder4.OpenComponent<global::MudBlazor.MudGrid>(819);
                __builder4.AddComponentParameter(820, "Class", "mb-4");
                __builder4.AddAttribute(821, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(822);
                    __builder5.AddComponentParameter(823, "xs", 6);
                    __builder5.AddComponentParameter(824, "sm", 3);
                    __builder5.AddAttribute(825, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(826);
                        __builder6.AddAttribute(827, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(828);
                            __builder7.AddAttribute(829, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(830);
                                __builder8.AddComponentParameter(831, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(832, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(833, "SMTP blocks");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(834, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(835);
                                __builder8.AddComponentParameter(836, "Typo", global::MudBlazor.Typo.h4);
                                // SMTP block count turns Error red above zero and stays Default at
                                // zero.
                                __builder8.AddComponentParameter(837, "Color", _sfStats.TotalSmtpBlocks > 0 ? global::MudBlazor.Color.Error : global::MudBlazor.Color.Default);
                                __builder8.AddAttribute(838, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(839, _sfStats.TotalSmtpBlocks);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(840, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(841);
                    __builder5.AddComponentParameter(842, "xs", 6);
                    __builder5.AddComponentParameter(843, "sm", 3);
                    __builder5.AddAttribute(844, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(845);
                        __builder6.AddAttribute(846, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(847);
                            __builder7.AddAttribute(848, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(849);
                                __builder8.AddComponentParameter(850, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(851, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(852, "FTP blocks");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(853, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(854);
                                __builder8.AddComponentParameter(855, "Typo", global::MudBlazor.Typo.h4);
                                // The FTP block card follows the same rule as the SMTP card,
                                // reading TotalFtpBlocks.
                                __builder8.AddComponentParameter(856, "Color", _sfStats.TotalFtpBlocks > 0 ? global::MudBlazor.Color.Error : global::MudBlazor.Color.Default);
                                __builder8.AddAttribute(857, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(858, _sfStats.TotalFtpBlocks);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(859, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(860);
                    __builder5.AddComponentParameter(861, "xs", 6);
                    __builder5.AddComponentParameter(862, "sm", 3);
                    __builder5.AddAttribute(863, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(864);
                        __builder6.AddAttribute(865, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(866);
                            __builder7.AddAttribute(867, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(868);
                                __builder8.AddComponentParameter(869, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(870, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(871, "Tracked IPs");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(872, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(873);
                                __builder8.AddComponentParameter(874, "Typo", global::MudBlazor.Typo.h4);
                                __builder8.AddAttribute(875, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    // Tracked IPs is the sum of the SMTP and FTP tracked counts,
                                    // computed during rendering. For example, 4 SMTP plus 2 FTP
                                    // shows 6. Nothing here deduplicates an address counted under
                                    // both protocols.
                                    __builder9.AddContent(876, _sfStats.SmtpTrackedIps + _sfStats.FtpTrackedIps);
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(877, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudItem>(878);
                    __builder5.AddComponentParameter(879, "xs", 6);
                    __builder5.AddComponentParameter(880, "sm", 3);
                    __builder5.AddAttribute(881, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudCard>(882);
                        __builder6.AddAttribute(883, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<global::MudBlazor.MudCardContent>(884);
                            __builder7.AddAttribute(885, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<global::MudBlazor.MudText>(886);
                                __builder8.AddComponentParameter(887, "Typo", global::MudBlazor.Typo.subtitle2);
                                __builder8.AddAttribute(888, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    __builder9.AddContent(889, "DNS queries/s");
                                }
                                ));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(890, "\r\n                        ");
                                __builder8.OpenComponent<global::MudBlazor.MudText>(891);
                                __builder8.AddComponentParameter(892, "Typo", global::MudBlazor.Typo.h4);
                                // Colour follows DnsOverThreshold, while the text follows
                                // DnsAvailable. The two flags are read independently.
                                __builder8.AddComponentParameter(893, "Color", _sfStats.DnsOverThreshold ? global::MudBlazor.Color.Warning : global::MudBlazor.Color.Default);
                                __builder8.AddAttribute(894, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder9) => {
                                    // When DNS data is available, the rate prints with format F0,
                                    // rounding to a whole number, for example 12.6 shows as 13.
                                    // Otherwise the card reads "n/a".
                                    __builder9.AddContent(895, _sfStats.DnsAvailable ? _sfStats.DnsQueriesPerSecond.ToString("F0") : "n/a");
                                }
                                ));
                                __builder8.CloseComponent();
                            }
                            ));
                            __builder7.CloseComponent();
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
                // The outlined SMTP settings panel contains the SMTP, FTP, DNS and whitelist
                // controls plus the save and self-test buttons. Every input writes into
                // _sfSettings directly.
                __builder4.OpenComponent<global::MudBlazor.MudPaper>(896);
                __builder4.AddComponentParameter(897, "Class", "pa-4 mb-4");
                __builder4.AddComponentParameter(898, "Elevation", 0);
                __builder4.AddComponentParameter(899, "Outlined", true);
                __builder4.AddAttribute(900, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(901);
                    __builder5.AddComponentParameter(902, "Typo", global::MudBlazor.Typo.h6);
                    __builder5.AddComponentParameter(903, "Class", "mb-1");
                    __builder5.AddAttribute(904, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(905, "SMTP — MailEnable (port 25)");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(906, "\r\n                ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(907);
                    __builder5.AddComponentParameter(908, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(909, "Class", "mb-3 d-block");
                    __builder5.AddAttribute(910, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(911, "\r\n                    Reads MailEnable's W3C activity logs.\r\n");
                     // When SmtpLogDir is null or empty, a warning-coloured span pointing to the
                     // self-test is shown. Otherwise the resolved directory appears inside a code
                     // element as encoded text.
                     if (!string.IsNullOrEmpty(_sfStats.SmtpLogDir))
                    {
                        __builder6.OpenElement(912, "span");
                        __builder6.AddContent(913, "Log source: ");
                        __builder6.OpenElement(914, "code");
                        __builder6.AddContent(915, _sfStats.SmtpLogDir);
                        __builder6.CloseElement();
                        __builder6.CloseElement();
                    }
                    else
                    {
                        __builder6.AddMarkupContent(916, "<span style=\"color:var(--mud-palette-warning)\">Log directory not resolved yet — check the self-test.</span>");
                    }
                    // This text node continues the same caption after the log-source span. The
                    // following raw-markup literal finishes the sentence with a bold status class.
                    __builder6.AddContent(917, "                    A connection is counted as a failure when MailEnable returns a ");
                    __builder6.AddMarkupContent(918, "<b>5xx</b> response (auth rejected, relay denied) for that client IP.\r\n                ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(919, "\r\n                ");
                // SMTP controls use md 3, four per row. The first four fill one row. The subnet
                // switch starts the next row at 3 columns, and the override field, with no md
                // width, uses its sm 9. That gives 3 + 9 = 12 and completes the second row.
                __builder5.OpenComponent<global::MudBlazor.MudGrid>(920);
                __builder5.AddAttribute(921, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(922);
                    __builder6.AddComponentParameter(923, "xs", 12);
                    __builder6.AddComponentParameter(924, "sm", 6);
                    __builder6.AddComponentParameter(925, "md", 3);
                    __builder6.AddAttribute(926, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(927);
                        __builder7.AddComponentParameter(928, "Color", global::MudBlazor.Color.Primary);
                        __builder7.AddComponentParameter(929, "Label", "Monitor SMTP");
                        __builder7.AddComponentParameter(930, "Value", _sfSettings.SmtpEnabled);
                        // SmtpEnabled controls monitoring, and SmtpAutoBlock below is a separate
                        // flag. The two switches can be set independently in this form.
                        __builder7.AddComponentParameter(931, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.SmtpEnabled = __value, _sfSettings.SmtpEnabled)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(932, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(933);
                    __builder6.AddComponentParameter(934, "xs", 12);
                    __builder6.AddComponentParameter(935, "sm", 6);
                    __builder6.AddComponentParameter(936, "md", 3);
                    __builder6.AddAttribute(937, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(938);
                        __builder7.AddComponentParameter(939, "Color", global::MudBlazor.Color.Error);
                        __builder7.AddComponentParameter(940, "Label", "Auto-block offenders");
                        __builder7.AddComponentParameter(941, "Value", _sfSettings.SmtpAutoBlock);
                        __builder7.AddComponentParameter(942, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.SmtpAutoBlock = __value, _sfSettings.SmtpAutoBlock)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(943, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(944);
                    __builder6.AddComponentParameter(945, "xs", 12);
                    __builder6.AddComponentParameter(946, "sm", 6);
                    __builder6.AddComponentParameter(947, "md", 3);
                    __builder6.AddAttribute(948, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(949);
                        __builder7.AddComponentParameter(950, "Min", 1);
                        __builder7.AddComponentParameter(951, "Label", "Failures / window");
                        __builder7.AddComponentParameter(952, "Variant", global::MudBlazor.Variant.Outlined);
                        // SMTP failures per window must be at least 1 in this field, with no upper
                        // bound set.
                        __builder7.AddComponentParameter(953, "Value", _sfSettings.SmtpFailuresPerWindow);
                        __builder7.AddComponentParameter(954, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.SmtpFailuresPerWindow = __value, _sfSettings.SmtpFailuresPerWindow)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(955, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(956);
                    __builder6.AddComponentParameter(957, "xs", 12);
                    __builder6.AddComponentParameter(958, "sm", 6);
                    __builder6.AddComponentParameter(959, "md", 3);
                    __builder6.AddAttribute(960, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(961);
                        // The SMTP window ranges from 5 to 3600 seconds. That is wider than the
                        // DDoS window field, which stops at 300.
                        __builder7.AddComponentParameter(962, "Min", 5);
                        __builder7.AddComponentParameter(963, "Max", 3600);
                        __builder7.AddComponentParameter(964, "Label", "Window (seconds)");
                        __builder7.AddComponentParameter(965, "Variant", global::MudBlazor.Variant.Outlined);
                        __builder7.AddComponentParameter(966, "Value", _sfSettings.SmtpWindowSeconds);
                        __builder7.AddComponentParameter(967, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.SmtpWindowSeconds = __value, _sfSettings.SmtpWindowSeconds)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(968, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(969);
                    __builder6.AddComponentParameter(970, "xs", 12);
                    __builder6.AddComponentParameter(971, "sm", 6);
                    __builder6.AddComponentParameter(972, "md", 3);
                    __builder6.AddAttribute(973, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(974);
                        __builder7.AddComponentParameter(975, "Color", global::MudBlazor.Color.Primary);
                        __builder7.AddComponentParameter(976, "Label", "Also block by /24 subnet");
                        // SmtpGroupBySubnet is a plain bool bound like the other switches. The
                        // caption below the grid explains what grouping changes.
                        __builder7.AddComponentParameter(977, "Value", _sfSettings.SmtpGroupBySubnet);
                        __builder7.AddComponentParameter(978, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.SmtpGroupBySubnet = __value, _sfSettings.SmtpGroupBySubnet)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(979, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(980);
                    __builder6.AddComponentParameter(981, "xs", 12);
                    __builder6.AddComponentParameter(982, "sm", 9);
                    __builder6.AddAttribute(983, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudTextField<string>>(984);
                        __builder7.AddComponentParameter(985, "Variant", global::MudBlazor.Variant.Outlined);
                        __builder7.AddComponentParameter(986, "Margin", global::MudBlazor.Margin.Dense);
                        __builder7.AddComponentParameter(987, "Label", "MailEnable log directory override (optional)");
                        // The placeholder literal doubles each backslash as C# requires, so the
                        // user sees a UNC-style path that begins with two backslashes. It is only
                        // hint text, and an empty field is the case the helper text describes.
                        __builder7.AddComponentParameter(988, "Placeholder", "e.g. \\\\203.0.113.68\\Mail Enable\\Logging  — leave blank to auto-detect from registry");
                        __builder7.AddComponentParameter(989, "HelperText", "Folder that CONTAINS the SMTP subfolder. Leave empty to resolve from the MailEnable registry key automatically.");
                        __builder7.AddComponentParameter(990, "Value", _sfSettings.MailEnableLogDir);
                        // The log-directory override binds a string on _sfSettings. Clearing the
                        // field writes an empty string or null back into the settings object
                        // rather than leaving the previous path.
                        __builder7.AddComponentParameter(991, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.MailEnableLogDir = __value, _sfSettings.MailEnableLogDir)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(992, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(993);
                __builder5.AddComponentParameter(994, "Typo", global::MudBlazor.Typo.caption);
                __builder5.AddAttribute(995, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    // The subnet-grouping caption is made of two raw-markup literals, with bold
                    // and code elements, forming one paragraph.
                    __builder6.AddMarkupContent(996, "<b>Subnet grouping</b> counts failures per /24 (IPv4) or /64 (IPv6) as well as per IP, and blocks the\r\n                    whole range when it trips — this is what catches distributed brute force (e.g. one attacker spread\r\n                    across ");
                    __builder6.AddMarkupContent(997, "<code>203.0.113.0/24</code>). Blocking a /24 can affect innocent neighbours in that range.\r\n                ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(998, "\r\n\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudDivider>(999);
                __builder5.AddComponentParameter(1000, "Class", "my-4");
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1001, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(1002);
                __builder5.AddComponentParameter(1003, "Typo", global::MudBlazor.Typo.h6);
                __builder5.AddComponentParameter(1004, "Class", "mb-3");
                __builder5.AddAttribute(1005, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1006, "FTP — failed logons, Event 4625 (port 21)");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1007, "\r\n                ");
                // The four FTP controls at md 3 each fill exactly one 12-column row.
                __builder5.OpenComponent<global::MudBlazor.MudGrid>(1008);
                __builder5.AddAttribute(1009, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1010);
                    __builder6.AddComponentParameter(1011, "xs", 12);
                    __builder6.AddComponentParameter(1012, "sm", 6);
                    __builder6.AddComponentParameter(1013, "md", 3);
                    __builder6.AddAttribute(1014, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(1015);
                        __builder7.AddComponentParameter(1016, "Color", global::MudBlazor.Color.Primary);
                        __builder7.AddComponentParameter(1017, "Label", "Monitor FTP");
                        __builder7.AddComponentParameter(1018, "Value", _sfSettings.FtpEnabled);
                        __builder7.AddComponentParameter(1019, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.FtpEnabled = __value, _sfSettings.FtpEnabled)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(1020, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1021);
                    __builder6.AddComponentParameter(1022, "xs", 12);
                    __builder6.AddComponentParameter(1023, "sm", 6);
                    __builder6.AddComponentParameter(1024, "md", 3);
                    __builder6.AddAttribute(1025, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(1026);
                        __builder7.AddComponentParameter(1027, "Color", global::MudBlazor.Color.Error);
                        __builder7.AddComponentParameter(1028, "Label", "Auto-block offenders");
                        __builder7.AddComponentParameter(1029, "Value", _sfSettings.FtpAutoBlock);
                        __builder7.AddComponentParameter(1030, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.FtpAutoBlock = __value, _sfSettings.FtpAutoBlock)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(1031, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1032);
                    __builder6.AddComponentParameter(1033, "xs", 12);
                    __builder6.AddComponentParameter(1034, "sm", 6);
                    __builder6.AddComponentParameter(1035, "md", 3);
                    __builder6.AddAttribute(1036, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        // FTP failures per window share the SMTP field's floor of 1 and also have
                        // no ceiling.
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(1037);
                        __builder7.AddComponentParameter(1038, "Min", 1);
                        __builder7.AddComponentParameter(1039, "Label", "Failures / window");
                        __builder7.AddComponentParameter(1040, "Variant", global::MudBlazor.Variant.Outlined);
                        __builder7.AddComponentParameter(1041, "Value", _sfSettings.FtpFailuresPerWindow);
                        __builder7.AddComponentParameter(1042, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.FtpFailuresPerWindow = __value, _sfSettings.FtpFailuresPerWindow)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(1043, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1044);
                    __builder6.AddComponentParameter(1045, "xs", 12);
                    __builder6.AddComponentParameter(1046, "sm", 6);
                    __builder6.AddComponentParameter(1047, "md", 3);
                    __builder6.AddAttribute(1048, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(1049);
                        // The FTP window has the same bounds as the SMTP window, 5 to 3600
                        // seconds, set independently on FtpWindowSeconds.
                        __builder7.AddComponentParameter(1050, "Min", 5);
                        __builder7.AddComponentParameter(1051, "Max", 3600);
                        __builder7.AddComponentParameter(1052, "Label", "Window (seconds)");
                        __builder7.AddComponentParameter(1053, "Variant", global::MudBlazor.Variant.Outlined);
                        __builder7.AddComponentParameter(1054, "Value", _sfSettings.FtpWindowSeconds);
                        __builder7.AddComponentParameter(1055, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.FtpWindowSeconds = __value, _sfSettings.FtpWindowSeconds)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1056, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(1057);
                __builder5.AddComponentParameter(1058, "Typo", global::MudBlazor.Typo.caption);
                __builder5.AddAttribute(1059, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1060, "\r\n                    FTP detection reads the Windows ");
                    __builder6.AddMarkupContent(1061, "<b>Security</b> log — requires \"Audit Logon\" to be enabled and the\r\n                    panel service to have rights to read the Security log.\r\n                ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1062, "\r\n\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudDivider>(1063);
                __builder5.AddComponentParameter(1064, "Class", "my-4");
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1065, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(1066);
                __builder5.AddComponentParameter(1067, "Typo", global::MudBlazor.Typo.h6);
                __builder5.AddComponentParameter(1068, "Class", "mb-3");
                __builder5.AddAttribute(1069, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1070, "DNS — query-rate alert (port 53)");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1071, "\r\n                ");
                // The DNS row has three md-3 items, covering 9 of 12 columns and leaving the last
                // quarter of the row empty at md width.
                __builder5.OpenComponent<global::MudBlazor.MudGrid>(1072);
                __builder5.AddAttribute(1073, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1074);
                    __builder6.AddComponentParameter(1075, "xs", 12);
                    __builder6.AddComponentParameter(1076, "sm", 6);
                    __builder6.AddComponentParameter(1077, "md", 3);
                    __builder6.AddAttribute(1078, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudSwitch<bool>>(1079);
                        __builder7.AddComponentParameter(1080, "Color", global::MudBlazor.Color.Primary);
                        __builder7.AddComponentParameter(1081, "Label", "Monitor DNS rate");
                        __builder7.AddComponentParameter(1082, "Value", _sfSettings.DnsEnabled);
                        __builder7.AddComponentParameter(1083, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.DnsEnabled = __value, _sfSettings.DnsEnabled)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(1084, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1085);
                    __builder6.AddComponentParameter(1086, "xs", 12);
                    __builder6.AddComponentParameter(1087, "sm", 6);
                    __builder6.AddComponentParameter(1088, "md", 3);
                    __builder6.AddAttribute(1089, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(1090);
                        __builder7.AddComponentParameter(1091, "Min", 1);
                        __builder7.AddComponentParameter(1092, "Label", "Alert at queries/s");
                        __builder7.AddComponentParameter(1093, "Variant", global::MudBlazor.Variant.Outlined);
                        // The query-rate threshold is an int with a minimum of 1 and no maximum in
                        // this field.
                        __builder7.AddComponentParameter(1094, "Value", _sfSettings.DnsQpsAlertThreshold);
                        __builder7.AddComponentParameter(1095, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.DnsQpsAlertThreshold = __value, _sfSettings.DnsQpsAlertThreshold)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                    __builder6.AddMarkupContent(1096, "\r\n                    ");
                    __builder6.OpenComponent<global::MudBlazor.MudItem>(1097);
                    __builder6.AddComponentParameter(1098, "xs", 12);
                    __builder6.AddComponentParameter(1099, "sm", 6);
                    __builder6.AddComponentParameter(1100, "md", 3);
                    __builder6.AddAttribute(1101, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                        __builder7.OpenComponent<global::MudBlazor.MudNumericField<int>>(1102);
                        __builder7.AddComponentParameter(1103, "Min", 1);
                        __builder7.AddComponentParameter(1104, "Label", "Block duration (minutes)");
                        __builder7.AddComponentParameter(1105, "Variant", global::MudBlazor.Variant.Outlined);
                        // This field binds _sfSettings.BlockMinutes, a single value on the
                        // service-flood settings object rather than a DNS-specific one. Editing it
                        // here changes the shared block duration for the whole settings object.
                        __builder7.AddComponentParameter(1106, "Value", _sfSettings.BlockMinutes);
                        __builder7.AddComponentParameter(1107, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfSettings.BlockMinutes = __value, _sfSettings.BlockMinutes)));
                        __builder7.CloseComponent();
                    }
                    ));
                    __builder6.CloseComponent();
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1108, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(1109);
                __builder5.AddComponentParameter(1110, "Typo", global::MudBlazor.Typo.caption);
                __builder5.AddAttribute(1111, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1112, "\r\n                    Windows DNS does not record per-IP queries without debug logging, so DNS is ");
                    __builder6.AddMarkupContent(1113, "<b>alert-only</b> — it\r\n                    flags an abnormal query rate so you can engage upstream scrubbing. SMTP/FTP support full auto-block.\r\n                ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1114, "\r\n\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudDivider>(1115);
                __builder5.AddComponentParameter(1116, "Class", "my-4");
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1117, "\r\n                ");
                __builder5.OpenComponent<global::MudBlazor.MudText>(1118);
                __builder5.AddComponentParameter(1119, "Typo", global::MudBlazor.Typo.subtitle1);
                __builder5.AddAttribute(1120, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddContent(1121, "Whitelisted IPs (never blocked)");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1122, "\r\n                ");
                __builder5.OpenElement(1123, "div");
                __builder5.AddAttribute(1124, "class", "d-flex gap-2 align-center mt-2");
                __builder5.AddAttribute(1125, "style", "max-width:480px;");
                // The service-flood whitelist input binds _sfNewWhitelistIp, a field separate from
                // the DDoS _newWhitelistIp. Text typed in one tab's box does not appear in the
                // other.
                __builder5.OpenComponent<global::MudBlazor.MudTextField<string>>(1126);
                __builder5.AddComponentParameter(1127, "Label", "IP or CIDR");
                __builder5.AddComponentParameter(1128, "Placeholder", "e.g. 203.0.113.10 or 203.0.113.0/24");
                __builder5.AddComponentParameter(1129, "Variant", global::MudBlazor.Variant.Outlined);
                __builder5.AddComponentParameter(1130, "Margin", global::MudBlazor.Margin.Dense);
                __builder5.AddComponentParameter(1131, "Value", _sfNewWhitelistIp);
                __builder5.AddComponentParameter(1132, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sfNewWhitelistIp = __value, _sfNewWhitelistIp)));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1133, "\r\n                    ");
                __builder5.OpenComponent<global::MudBlazor.MudButton>(1134);
                __builder5.AddComponentParameter(1135, "Variant", global::MudBlazor.Variant.Outlined);
                __builder5.AddComponentParameter(1136, "Color", global::MudBlazor.Color.Primary);
                __builder5.AddComponentParameter(1137, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                // AddSfWhitelistIp runs synchronously as an Action. The chip list below reflects
                // its result on the following re-render.
                __builder5.AddComponentParameter(1138, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(AddSfWhitelistIp)));
                __builder5.AddAttribute(1139, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddContent(1140, "Add");
                }
                ));
                __builder5.CloseComponent();
                __builder5.CloseElement();
                // The chips render only when _sfSettings.Whitelist has entries. They loop over a
                // ToList snapshot with a fresh wip per iteration, as on the DDoS tab.
                if (_sfSettings.Whitelist.Count > 0)
                {
                    __builder5.OpenComponent<global::MudBlazor.MudChipSet<string>>(1141);
                    __builder5.AddComponentParameter(1142, "Class", "mt-2");
                    __builder5.AddAttribute(1143, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                         foreach (var wip in _sfSettings.Whitelist.ToList())
                        {
                            __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(1144);
                            __builder6.AddComponentParameter(1145, "Text", wip);
                            __builder6.AddComponentParameter(1146, "Color", global::MudBlazor.Color.Success);
                            // Closing a chip calls Remove on _sfSettings.Whitelist directly with
                            // the captured string, not through a helper method. The removal stays
                            // in the in-memory settings until the save button below runs.
                            __builder6.AddComponentParameter(1147, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::MudBlazor.MudChip<string>>(this, new System.Action(() => _sfSettings.Whitelist.Remove(wip))));
                            __builder6.CloseComponent();
                        }
                    }
                    ));
                    __builder5.CloseComponent();
                }
                __builder5.OpenElement(1148, "div");
                __builder5.AddAttribute(1149, "class", "mt-3 d-flex gap-2");
                __builder5.OpenComponent<global::MudBlazor.MudButton>(1150);
                __builder5.AddComponentParameter(1151, "Variant", global::MudBlazor.Variant.Filled);
                __builder5.AddComponentParameter(1152, "Color", global::MudBlazor.Color.Primary);
                __builder5.AddComponentParameter(1153, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                // SaveServiceFloodSettingsAsync is the handler for everything edited on this tab,
                // including switches, numbers, the log-directory override and the whitelist.
                __builder5.AddComponentParameter(1154, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<global::System.Threading.Tasks.Task>(SaveServiceFloodSettingsAsync)));
                __builder5.AddAttribute(1155, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1156, "\r\n                        Save Service-Flood Settings\r\n                    ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.AddMarkupContent(1157, "\r\n                    ");
                __builder5.OpenComponent<global::MudBlazor.MudButton>(1158);
                __builder5.AddComponentParameter(1159, "Variant", global::MudBlazor.Variant.Outlined);
                __builder5.AddComponentParameter(1160, "Color", global::MudBlazor.Color.Secondary);
                __builder5.AddComponentParameter(1161, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>");
                // RunServiceFloodSelfTest, like the DDoS self-test, is a synchronous Action. Its
                // output is available on the re-render after it returns.
                __builder5.AddComponentParameter(1162, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(RunServiceFloodSelfTest)));
                __builder5.AddAttribute(1163, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                    __builder6.AddMarkupContent(1164, "\r\n                        Run Self-Test\r\n                    ");
                }
                ));
                __builder5.CloseComponent();
                __builder5.CloseElement();
                // The result block appears only when _sfSelfTest is non-null. Passed switches the
                // alert between Success and Warning, and the Summary is shown as encoded text.
                if (_sfSelfTest != null)
                {
                    __builder5.OpenComponent<global::MudBlazor.MudAlert>(1165);
                    __builder5.AddComponentParameter(1166, "Severity", _sfSelfTest.Passed ? global::MudBlazor.Severity.Success : global::MudBlazor.Severity.Warning);
                    __builder5.AddComponentParameter(1167, "Class", "mt-3");
                    __builder5.AddComponentParameter(1168, "Dense", true);
                    __builder5.AddAttribute(1169, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                     __builder6.AddContent(1170, _sfSelfTest.Summary);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1171, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudPaper>(1172);
                    __builder5.AddComponentParameter(1173, "Class", "pa-3 mt-2");
                    __builder5.AddComponentParameter(1174, "Elevation", 0);
                    __builder5.AddComponentParameter(1175, "Outlined", true);
                    __builder5.AddComponentParameter(1176, "Style", "font-family:monospace;font-size:0.85rem;");
                    __builder5.AddAttribute(1177, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                         // Each step string gets its own div in the monospace panel, encoded, with
                         // positional diff matching inside the loop.
                         foreach (var step in _sfSelfTest.Steps)
                        {
                            __builder6.OpenElement(1178, "div");
                            __builder6.AddContent(1179, step);
                            __builder6.CloseElement();
                        }
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1180, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudText>(1181);
                    __builder5.AddComponentParameter(1182, "Typo", global::MudBlazor.Typo.caption);
                    __builder5.AddComponentParameter(1183, "Class", "mt-1");
                    __builder5.AddAttribute(1184, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // The closing caption is a fixed raw-markup literal describing what the
                        // service-flood self-test covers.
                        __builder6.AddMarkupContent(1185, "\r\n                        Probes the live event-log / DNS-counter availability on this host, then simulates the block\r\n                        decision with the saved settings — no traffic generated, no firewall rules written.\r\n                        For an end-to-end test, make repeated failed SMTP/FTP logins from one IP and watch Top Offenders.\r\n                    ");
                    }
                    ));
                    __builder5.CloseComponent();
                    }
                }
                ));
                __builder4.CloseComponent();
                __builder4.OpenComponent<global::MudBlazor.MudText>(1186);
                __builder4.AddComponentParameter(1187, "Typo", global::MudBlazor.Typo.h6);
                __builder4.AddComponentParameter(1188, "Class", "mb-2");
                __builder4.AddAttribute(1189, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(1190, "Top Offenders (live)");
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(1191, "\r\n            ");
                // The offenders table binds _sfOffenders of ServiceFloodStat with five columns.
                // Unlike Top Talkers, it has no action column, so rows cannot be blocked manually
                // from here.
                __builder4.OpenComponent<global::MudBlazor.MudTable<SelneVex.Models.ServiceFloodStat>>(1192);
                __builder4.AddComponentParameter(1193, "Items", _sfOffenders);
                __builder4.AddComponentParameter(1194, "Hover", true);
                __builder4.AddComponentParameter(1195, "Striped", true);
                __builder4.AddAttribute(1196, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(1197);
                    __builder5.AddAttribute(1198, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1199, "IP Address");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1200, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(1201);
                    __builder5.AddAttribute(1202, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1203, "Protocol");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1204, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(1205);
                    __builder5.AddAttribute(1206, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1207, "Failures / window");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1208, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(1209);
                    __builder5.AddAttribute(1210, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1211, "Status");
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1212, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTh>(1213);
                    __builder5.AddAttribute(1214, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1215, "Last seen");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.AddAttribute(1216, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<SelneVex.Models.ServiceFloodStat>)((context) => (__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(1217);
                    __builder5.AddComponentParameter(1218, "DataLabel", "IP");
                    __builder5.AddAttribute(1219, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1220, context.IpAddress);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1221, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(1222);
                    __builder5.AddComponentParameter(1223, "DataLabel", "Protocol");
                    __builder5.AddAttribute(1224, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(1225);
                        __builder6.AddComponentParameter(1226, "Size", global::MudBlazor.Size.Small);
                        __builder6.AddAttribute(1227, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            // Protocol is shown in an uncoloured small chip. Only Status decides
                            // chip colour in this table.
                            __builder7.AddContent(1228, context.Protocol);
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1229, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(1230);
                    __builder5.AddComponentParameter(1231, "DataLabel", "Failures");
                    __builder5.AddAttribute(1232, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1233, context.FailuresInWindow);
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1234, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(1235);
                    __builder5.AddComponentParameter(1236, "DataLabel", "Status");
                    __builder5.AddAttribute(1237, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<global::MudBlazor.MudChip<string>>(1238);
                        __builder6.AddComponentParameter(1239, "Size", global::MudBlazor.Size.Small);
                        // Status colour is decided inline here rather than through StatusColor.
                        // Exactly "Blocked" gives Error, and every other value, including other
                        // casings, gives Default.
                        __builder6.AddComponentParameter(1240, "Color", context.Status == "Blocked" ? global::MudBlazor.Color.Error : global::MudBlazor.Color.Default);
                        __builder6.AddAttribute(1241, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                            __builder7.AddContent(1242, context.Status);
                        }
                        ));
                        __builder6.CloseComponent();
                    }
                    ));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(1243, "\r\n                    ");
                    __builder5.OpenComponent<global::MudBlazor.MudTd>(1244);
                    __builder5.AddComponentParameter(1245, "DataLabel", "Last seen");
                    __builder5.AddAttribute(1246, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        // Last seen converts LastSeenUtc to local time and shows only the time of
                        // day with seconds. Entries from an earlier day look the same as today's.
                        __builder6.AddContent(1247, context.LastSeenUtc.ToLocalTime().ToString("HH:mm:ss"));
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                // With no offenders, a single static line replaces the table body.
                __builder4.AddAttribute(1248, "NoRecordsContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<global::MudBlazor.MudText>(1249);
                    __builder5.AddAttribute(1250, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                        __builder6.AddContent(1251, "No failed connections tracked on SMTP/FTP.");
                    }
                    ));
                    __builder5.CloseComponent();
                }
                ));
                __builder4.CloseComponent();
        }
            }
            ));
            // Closing the last tab panel must balance its OpenComponent in the same builder. Each
            // Open and Close pair in this method nests strictly, and a missing Close would attach
            // every later frame to the wrong parent.
            __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
    }
    ));
    // This final Close matches the LicenseGate opened at the top on the outermost builder. It ends
    // the only root frame of the render.
    __builder.CloseComponent();
    }
}
