/*
 * Bridges achievement and stat calls to Steam through Steamworks, reporting a text Status when
 * Steam cannot be used. TryCreate rejects Android and non-x64 processes and swallows assembly load
 * failures, returning null. Otherwise it builds the transport and runs a first Tick. Tick must
 * then be called repeatedly: it retries SteamAPI.Init at most every 30 seconds, validates app and
 * account, pumps callbacks, and requests stats every 15 seconds until OnStatsReceived sets Ready.
 * The Get, Set and Store methods return false until Ready, and an account or app change or a
 * native failure stops this instance for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Die.Core.Achievements;
using Godot;
using Steamworks;

namespace Die.Game;

sealed class SteamAchievementTransport : IAchievementTransport, IDisposable
{
	// Placeholder: the game's Steam app id.
	const uint SteamAppId = 0;

	bool _initialized;
	bool _disabled;
	ulong _account;
	double _nextRequest;
	Callback<UserStatsReceived_t> _received;
	Callback<UserStatsStored_t> _stored;
	static bool _nativeResolverInstalled;
	static IntPtr _nativeLibrary;

	public bool Ready { get; private set; }
	public string Owner => _account == 0 ? (string) null : "steam-" + _account;
	public string Status { get; private set; } = "local";
	public event Action<string, bool> StatsStored;

	SteamAchievementTransport() { }

	public static SteamAchievementTransport TryCreate()
	{
		if (OS.HasFeature("android") ||
				System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
						!= System.Runtime.InteropServices.Architecture.X64)
			return null;
		try { return CreateSupportedTransport(); }
		catch (Exception exception) when (
				exception is System.IO.FileLoadException or System.IO.FileNotFoundException
						or System.BadImageFormatException)
		{
			GD.PushWarning("Steam achievements unavailable: " + exception.Message);
			return null;
		}
	}

	/// <summary>
	/// NoInlining keeps this method compiled apart from TryCreate, so a failure to load Steamworks
	/// types is thrown from this call, inside TryCreate's try.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(
			System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static SteamAchievementTransport CreateSupportedTransport()
	{
		var transport = new SteamAchievementTransport();
		// _nextRequest starts at zero, so Tick(0) attempts initialization at once.
		transport.Tick(0);
		return transport;
	}

	public void Tick(double now)
	{
		if (_disabled)
			return;
		try
		{
			if (!_initialized)
			{
				if (now < _nextRequest)
					return;
				// Throttles retries, e.g. a failed Init at now=10 allows the next attempt at 40.
				_nextRequest = now + 30.0;
				// SetDllImportResolver throws if a resolver is already set for the assembly, so
				// the static flag limits it to once per process.
				if (!_nativeResolverInstalled)
				{
					NativeLibrary.SetDllImportResolver(
							typeof(SteamAPI).Assembly, ResolveNativeLibrary);
					_nativeResolverInstalled = true;
				}
				if (!SteamAPI.Init())
				{
					Status = "local";
					return;
				}
				// Set before validation so Disable's Dispose still calls SteamAPI.Shutdown.
				_initialized = true;
				if (SteamUtils.GetAppID().m_AppId != SteamAppId ||
						!SteamUser.GetSteamID().IsValid())
				{
					Disable("wrong-app");
					return;
				}
				_account = SteamUser.GetSteamID().m_SteamID;
				_received = Callback<UserStatsReceived_t>.Create(OnStatsReceived);
				_stored = Callback<UserStatsStored_t>.Create(OnStatsStored);
				// Zero lets the stats request below go out in this same Tick.
				_nextRequest = 0.0;
			}
			// Checked on every Tick, not only at init.
			if (SteamUser.GetSteamID().m_SteamID != _account ||
					SteamUtils.GetAppID().m_AppId != SteamAppId)
			{
				Disable("account-changed");
				return;
			}
			SteamAPI.RunCallbacks();
			// Repeats until a successful received callback, e.g. a request at 100 is retried at
			// 115.
			if (!Ready && now >= _nextRequest)
			{
				Status = "connecting";
				SteamUserStats.RequestCurrentStats();
				_nextRequest = now + 15.0;
			}
		}
		catch (Exception exception) when (
				exception is DllNotFoundException or EntryPointNotFoundException
						or BadImageFormatException or InvalidOperationException)
		{
			// Once disabled, Tick returns immediately from then on.
			Status = "unavailable";
			Ready = false;
			_disabled = true;
			GD.PushWarning("Steam achievements unavailable: " + exception.Message);
		}
	}

	/// <summary>
	/// Returning IntPtr.Zero for other names leaves them to default resolution; a loaded handle is
	/// cached in _nativeLibrary.
	/// </summary>
	static IntPtr ResolveNativeLibrary(
			string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
	{
		if (name is not ("steam_api" or "steam_api64"))
			return IntPtr.Zero;
		if (_nativeLibrary != IntPtr.Zero)
			return _nativeLibrary;
		var fileName = OperatingSystem.IsWindows()
				? "steam_api64.dll"
				: OperatingSystem.IsMacOS() ? "libsteam_api.dylib" : "libsteam_api.so";
		var executableDirectory = System.IO.Path.GetDirectoryName(
				OS.GetExecutablePath());
		var roots = new List<string>
		{
			executableDirectory,
			AppContext.BaseDirectory
		};
		if (assembly.Location.Length > 0)
			roots.Add(System.IO.Path.GetDirectoryName(assembly.Location));
		// Editor build output is searched first.
		if (OS.HasFeature("editor"))
			roots.Insert(0, ProjectSettings.GlobalizePath(
					"res://.godot/mono/temp/bin/Debug"));
		if (OperatingSystem.IsMacOS())
			roots.Add(System.IO.Path.Combine(executableDirectory, "..", "Resources"));
		// Snapshot of the distinct roots, so the data folders found under them are appended
		// without changing the set being scanned.
		var exactRoots = roots.Distinct(StringComparer.Ordinal).ToArray();
		foreach (var exactRoot in exactRoots.Where(System.IO.Directory.Exists))
			roots.AddRange(System.IO.Directory.EnumerateDirectories(
					exactRoot, "data_Die.Game_*"));

		foreach (var root in roots.Distinct(StringComparer.Ordinal))
		{
			var path = System.IO.Path.Combine(root, fileName);
			// The first root whose file exists and loads wins.
			if (System.IO.File.Exists(path) &&
					NativeLibrary.TryLoad(path, out _nativeLibrary))
				return _nativeLibrary;
		}
		return IntPtr.Zero;
	}

	void OnStatsReceived(UserStatsReceived_t result)
	{
		// Callbacks for another game or account are ignored.
		if (result.m_nGameID != SteamAppId ||
				result.m_steamIDUser.m_SteamID != _account)
			return;
		// A failed result leaves Ready false, so Tick keeps requesting.
		Ready = result.m_eResult == EResult.k_EResultOK;
		Status = Ready ? "ready" : "connecting";
	}

	void OnStatsStored(UserStatsStored_t result)
	{
		if (result.m_nGameID != SteamAppId || Owner is null ||
				SteamUser.GetSteamID().m_SteamID != _account)
			return;
		StatsStored?.Invoke(Owner, result.m_eResult == EResult.k_EResultOK);
		// A failed store drops Ready and zeroes _nextRequest so the next Tick requests stats again
		// immediately.
		if (result.m_eResult != EResult.k_EResultOK)
		{
			Ready = false;
			_nextRequest = 0.0;
		}
	}

	public bool GetAchievement(string id, out bool unlocked)
	{
		// Out values stay false or zero whenever the call returns false because the transport is
		// not Ready.
		unlocked = false;
		return Ready && SteamUserStats.GetAchievement(id, out unlocked);
	}

	public bool SetAchievement(string id) =>
			Ready && SteamUserStats.SetAchievement(id);

	public bool GetStat(string id, out int value)
	{
		value = 0;
		return Ready && SteamUserStats.GetStat(id, out value);
	}

	public bool SetStat(string id, int value) =>
			Ready && SteamUserStats.SetStat(id, value);

	public bool StoreStats() => Ready && SteamUserStats.StoreStats();

	void Disable(string status)
	{
		Dispose();
		_disabled = true;
		Status = status;
	}

	/// <summary>
	/// Leaves _disabled unchanged, so after a bare Dispose a later Tick may initialize again;
	/// Disable sets the flag afterwards.
	/// </summary>
	public void Dispose()
	{
		Ready = false;
		_received?.Dispose();
		_received = null;
		_stored?.Dispose();
		_stored = null;
		if (_initialized)
			SteamAPI.Shutdown();
		_initialized = false;
	}
}
