/*
 * Shared pipe name, byte size limits and the API base address.
 */
namespace DravoRio.Shared.Constants;

public static class AppConstants
{
    public const string PipeName = "DravoRio.Service.v1";
    public const int MaxProfileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 3 MiB, above the 2 MiB profile cap.
    /// </summary>
    public const int MaxPipeMessageBytes = 3 * 1024 * 1024;
    public static readonly Uri ApiBaseUri = new("https://api.vpnservice.example/");
}
