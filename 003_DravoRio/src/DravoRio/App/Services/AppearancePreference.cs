namespace DravoRio.App.Services
{
    /// <summary>User appearance preference.</summary>
    internal enum AppearancePreference { System, Light, Dark }
}
