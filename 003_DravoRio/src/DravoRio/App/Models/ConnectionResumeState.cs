namespace DravoRio.App.Models
{
    /// <summary>The server to reconnect to after the next Windows sign-in, if any.</summary>
    internal sealed record ConnectionResumeState(bool ShouldResume, string? ServerId, string? ServerDisplayName)
    {
        public static ConnectionResumeState None { get; } = new(false, null, null);
    }
}
