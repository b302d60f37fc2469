// Stand-in for Microsoft.Web.Administration (IIS configuration API), which this machine lacks: only the members SelneVex calls; state kept in a JSON file.
namespace Microsoft.Web.Administration;

public enum ObjectState
{
    Started,
    Stopped,
}

public enum ManagedPipelineMode
{
    Integrated,
    Classic,
}

public enum ProcessModelIdentityType
{
    ApplicationPoolIdentity,
}

public enum StartMode
{
    OnDemand,
    AlwaysRunning,
}

public enum LogFormat
{
    W3c,
}

[Flags]
public enum LogExtFileFlags
{
    BytesSent = 0x1000,
    BytesRecv = 0x2000,
}

[Flags]
public enum SslFlags
{
    None = 0,
    Sni = 1,
}
