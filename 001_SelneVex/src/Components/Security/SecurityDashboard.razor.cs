#nullable enable
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using SelneVex.Data;
using SelneVex.Services;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Identity;
using SelneVex.Models;
using System.Collections.Concurrent;

namespace SelneVex.Components.Security;

[Authorize(Roles = "Admin")]
[Route("/security")]
public partial class SecurityDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Count of accounts without multi-factor sign-in, shown on the dashboard; stays zero until
    /// first loaded.
    /// </summary>
    private int _mfaNonCompliant;
    /// <summary>
    /// Drives the periodic refresh; disposed with the component so callbacks stop after it leaves
    /// the page.
    /// </summary>
    private Timer? _timer;

    // ── DDoS status ────────────────────────────────────────────
    private SelneVex.Models.DdosSettings? _ddosSettings;
    private Models.DdosSelfTestResult? _selfTest;

    // ── Service Flood status ───────────────────────────────────
    private Models.ServiceFloodSettings? _sfSettings;
    /// <summary>
    /// Service flood self-test reuses the DDoS result type; null until a test result is available.
    /// </summary>
    private Models.DdosSelfTestResult? _sfSelfTest;
}
