// Stand-in for WindowsFirewallHelper (Windows Firewall wrapper), which this machine lacks: only the members SelneVex calls; rules kept in memory for the process.
using System.Net;

namespace WindowsFirewallHelper.Addresses;

/// <summary>One IP address.</summary>
public sealed class SingleIP : IAddress
{
    /// <summary>Any address (the default remote address of a new rule).</summary>
    public static readonly SingleIP Any = new(IPAddress.Any);

    public SingleIP(IPAddress address) => Address = address;

    public IPAddress Address { get; }

    /// <summary>Throws FormatException for text that is not an IP address.</summary>
    public static SingleIP Parse(string address) => new(IPAddress.Parse(address));

    public override string ToString() => Address.ToString();
}

/// <summary>An inclusive range of IP addresses.</summary>
public sealed class IPRange : IAddress
{
    public IPRange(IPAddress startAddress, IPAddress endAddress)
    {
        StartAddress = startAddress;
        EndAddress = endAddress;
    }

    public IPAddress StartAddress { get; }

    public IPAddress EndAddress { get; }

    public override string ToString() => $"{StartAddress}-{EndAddress}";
}
