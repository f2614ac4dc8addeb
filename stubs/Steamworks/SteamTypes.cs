// Stand-in for Steamworks.NET: the ids, callback structs and enums the game uses.
namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    /// <summary>
    /// Only None here; Steamworks.NET also defines the add-to-cart flags.
    /// </summary>
    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0,
    }

    public enum EActivateGameOverlayToWebPageMode
    {
        k_EActivateGameOverlayToWebPageMode_Default = 0,
    }
}
