namespace SelneVex.Models;

public enum SoftwareCategory
{
    WebServer,
    Runtime,
    Database,
    Mail,
    Ftp,
    Dns,
    Tools
}
