namespace SelneVex.Models;

/// <summary>
/// An automatic reply set on a mailbox.
/// </summary>
public class Autoresponder
{
    public int Id { get; set; }
    public int MailboxId { get; set; }
}
