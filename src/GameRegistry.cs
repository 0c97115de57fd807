/*
 * Wraps one SettingsStore so callers can address stored launcher and game values either by raw
 * name or by a GameSetting row. The row's Scope decides whether the value is kept once or per
 * client version, and the per-version paths report nothing found, or do nothing, when the version
 * is null.
 */
using Microsoft.Win32;

namespace Launcher;

// thin facade for the stored game settings
internal static class GameRegistry
{
  private static readonly SettingsStore store = SettingsStore.Create();

  public static void EnsureExists()
  {
    store.EnsureExists();
    // on Windows, an OpenGL profile that reads as null is written as a dword holding the row's
    // default, 1 (Compatibility)
    if (OS.IsWindows && store.ReadText(AdvancedSettings.OpenGLProfileValue) == null)
    {
      var profile = AdvancedSettings.Find(AdvancedSettings.OpenGLProfileValue);
      store.WriteDword(profile.Name, profile.Default);
    }
  }

  public static string? ReadText(string valueName) => store.ReadText(valueName);

  public static void WriteDword(string valueName, int value) => store.WriteDword(valueName, value);

  public static void WriteString(string valueName, string value) =>
    store.WriteString(valueName, value);

  public static string ClientVersion()
  {
    return GameInstall.ClientVersion(GameInstall.GetExeFullPath());
  }

  // per-version settings need a version; the default stays when nothing is stored
  public static bool TryReadDword(GameSetting setting, string? version, out int value)
  {
    // set before any early return, so a false result still leaves the row's default in value, e.g.
    // 2 for TextureCompression
    value = setting.Default;
    int stored;
    bool known;
    if (setting.Scope == GameValueScope.PerVersion)
    {
      if (version == null)
      {
        return false;
      }

      known = store.TryReadVersionedDword(setting.Name, version, out stored);
    }
    else
    {
      known = store.TryReadDword(setting.Name, out stored);
    }

    if (known)
    {
      value = stored;
    }

    return known;
  }

  public static void WriteDword(GameSetting setting, string? version, int value)
  {
    // a per-version write with a null version is dropped without error; the return keeps it from
    // falling through to the unversioned value, and DeleteValue below does the same
    if (setting.Scope == GameValueScope.PerVersion)
    {
      if (version != null)
      {
        store.WriteVersionedDword(setting.Name, version, value);
      }

      return;
    }

    store.WriteDword(setting.Name, value);
  }

  public static void DeleteValue(GameSetting setting, string? version)
  {
    if (setting.Scope == GameValueScope.PerVersion)
    {
      if (version != null)
      {
        store.DeleteVersioned(setting.Name, version);
      }

      return;
    }

    store.Delete(setting.Name);
  }

  public static void WriteConfigText(string valueName, string value) =>
    store.WriteString(valueName, value);

  public static string? ReadConfigText(string valueName) => store.ReadText(valueName);
}
