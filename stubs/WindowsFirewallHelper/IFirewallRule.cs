// Stand-in for WindowsFirewallHelper (Windows Firewall wrapper), which this machine lacks: only the members SelneVex calls; rules kept in memory for the process.
namespace WindowsFirewallHelper;

/// <summary>One firewall rule.</summary>
public interface IFirewallRule
{
    string Name { get; set; }
    FirewallProfiles Profiles { get; set; }
    FirewallAction Action { get; set; }
    FirewallDirection Direction { get; set; }
    bool IsEnable { get; set; }
    ushort[] LocalPorts { get; set; }
    FirewallProtocol Protocol { get; set; }
    IAddress[] RemoteAddresses { get; set; }
}

/// <summary>An address or address range a rule applies to.</summary>
public interface IAddress
{
}

/// <summary>The IP protocol a rule matches.</summary>
public sealed class FirewallProtocol
{
    private FirewallProtocol() { }

    public static FirewallProtocol Any { get; } = new();
    public static FirewallProtocol TCP { get; } = new();
}

public enum FirewallAction
{
    Block,
    Allow,
}

public enum FirewallDirection
{
    Inbound,
    Outbound,
}

[Flags]
public enum FirewallProfiles
{
    Domain = 1,
    Private = 2,
    Public = 4,
}
