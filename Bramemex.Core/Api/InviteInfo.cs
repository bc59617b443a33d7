/*
 * Holds an invite link, its expiry text and whether an SMS was sent.
 */
namespace Bramemex.Core.Api;

public sealed class InviteInfo
{
    public string Url { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public bool SmsSent { get; set; }
}
