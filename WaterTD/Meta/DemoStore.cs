using WaterTD.Game;
using WaterTD.Steam;

namespace WaterTD.Meta
{
    /// <summary>The demo's way to the full game: its store page, in the overlay or the browser.</summary>
    public static class DemoStore
    {
        public static void Open()
        {
            // Hands over both the app id and the store URL.
            SteamService.OpenStore(Demo.FullGameAppId, Demo.StoreUrl);
        }
    }
}
