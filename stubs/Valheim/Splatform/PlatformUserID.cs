// Stand-in for Valheim's Splatform.PlatformUserID (the game's platform layer, not available here), written
// for this project: the id of a player on a gaming platform, as map pins carry it.
namespace Splatform
{
    /// <summary>A platform and a user id on it; the default is nobody.</summary>
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
