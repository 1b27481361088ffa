// Stand-in for Steamworks.NET: there is no Steam client here, so SteamAPI.Init() answers false and
// every other call answers as Steam does when it is not initialized (false, zero, invalid ids).
namespace Steamworks;

public enum EResult { k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2 }

public struct AppId_t { public uint m_AppId; }

public struct CSteamID
{
    public ulong m_SteamID;
    public CSteamID(ulong id) => m_SteamID = id;
    public bool IsValid() => m_SteamID != 0;
}

public struct UserStatsReceived_t
{
    public ulong m_nGameID;
    public EResult m_eResult;
    public CSteamID m_steamIDUser;
}

public struct UserStatsStored_t
{
    public ulong m_nGameID;
    public EResult m_eResult;
}

public static class SteamAPI
{
    public static bool Init() => false;
    public static void RunCallbacks() { }
    public static void Shutdown() { }
}

public static class SteamUtils
{
    public static AppId_t GetAppID() => default;
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => default;
}

public static class SteamUserStats
{
    public static bool RequestCurrentStats() => false;
    public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = false; return false; }
    public static bool SetAchievement(string pchName) => false;
    public static bool GetStat(string pchName, out int pData) { pData = 0; return false; }
    public static bool SetStat(string pchName, int nData) => false;
    public static bool StoreStats() => false;
}

/// <summary>A registered callback; never dispatched, since no Steam client runs callbacks here.</summary>
public sealed class Callback<T> : IDisposable
{
    public delegate void DispatchDelegate(T param);
    DispatchDelegate _func;
    Callback(DispatchDelegate func) => _func = func;
    public static Callback<T> Create(DispatchDelegate func) => new(func);
    public void Dispose() => _func = null;
}
