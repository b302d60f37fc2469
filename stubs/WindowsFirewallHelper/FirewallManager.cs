// Stand-in for WindowsFirewallHelper (Windows Firewall wrapper), which this machine lacks: only the members SelneVex calls; rules kept in memory for the process.
using WindowsFirewallHelper.Addresses;

namespace WindowsFirewallHelper;

/// <summary>The firewall of this process: a rule list in memory, shared through Instance.</summary>
public sealed class FirewallManager
{
    private FirewallManager() { }

    public static FirewallManager Instance { get; } = new();

    /// <summary>The rules in force; Add and Remove change them.</summary>
    public ICollection<IFirewallRule> Rules { get; } = new SynchronizedCollection();

    /// <summary>Makes an inbound, enabled TCP rule for one local port and any remote address; it takes effect once added to Rules.</summary>
    public IFirewallRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort portNumber) =>
        new PortRule
        {
            Name = name,
            Profiles = profiles,
            Action = action,
            LocalPorts = new[] { portNumber },
        };

    private sealed class PortRule : IFirewallRule
    {
        public string Name { get; set; } = "";
        public FirewallProfiles Profiles { get; set; }
        public FirewallAction Action { get; set; }
        public FirewallDirection Direction { get; set; } = FirewallDirection.Inbound;
        public bool IsEnable { get; set; } = true;
        public ushort[] LocalPorts { get; set; } = Array.Empty<ushort>();
        public FirewallProtocol Protocol { get; set; } = FirewallProtocol.TCP;
        public IAddress[] RemoteAddresses { get; set; } = { SingleIP.Any };
    }

    /// <summary>A list that more than one request can change at once.</summary>
    private sealed class SynchronizedCollection : ICollection<IFirewallRule>
    {
        private readonly List<IFirewallRule> _rules = new();

        public int Count { get { lock (_rules) return _rules.Count; } }
        public bool IsReadOnly => false;
        public void Add(IFirewallRule item) { lock (_rules) _rules.Add(item); }
        public bool Remove(IFirewallRule item) { lock (_rules) return _rules.Remove(item); }
        public void Clear() { lock (_rules) _rules.Clear(); }
        public bool Contains(IFirewallRule item) { lock (_rules) return _rules.Contains(item); }
        public void CopyTo(IFirewallRule[] array, int arrayIndex) { lock (_rules) _rules.CopyTo(array, arrayIndex); }
        public IEnumerator<IFirewallRule> GetEnumerator() { lock (_rules) return _rules.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
