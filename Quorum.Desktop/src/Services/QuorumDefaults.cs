namespace Quorum.Desktop.Services;

public static class QuorumDefaults
{
    /// <summary>
    /// The fixed id of the server's AI participant; the server uses the same value.
    /// </summary>
    public static readonly Guid AiUserId = new("00000000-0000-0000-0000-00000000a1a1");
}
