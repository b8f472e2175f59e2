/*
 * Holds compile-time build constants: the version as text and as numbers, the date and time fields
 * of the build, release and licensing flags, and three license GUIDs. RegistryRoot is the only
 * member computed at run time.
 */
using System;

static class RhinoBuildConstants
{
  public const string VERSION_STRING = "6.19.19274.01012";
  public const string MAJOR_MINOR_VERSION_STRING = "6.19";
  public const string MAJOR_VERSION_STRING = "6";
  public const int    MAJOR_VERSION = 6;
  public const int    MINOR_VERSION = 19;
  public const int    YEAR = 2019;
  public const int    MONTH = 10;
  public const int    DAY_OF_MONTH = 1;
  public const int    HOUR = 1;
  public const int    MINUTE = 1;
  public const bool   PRE_RELEASE = false;
  public const bool   USE_COMMERCIAL_LICENSE = true;

  public const string GoogleAnalyticsRhinoTrackingID = "UA-XXXXXX-X";

  /// <summary>
  /// Built from MAJOR_VERSION on each access, so the key path ends in the major version followed by
  /// ".0"; with MAJOR_VERSION 6 it ends in "\6.0".
  /// </summary>
  public static string RegistryRoot
  {
    get { return string.Format("Software\\TelteRa\\Rhinoceros\\{0}.0", MAJOR_VERSION); }
  }

  public static readonly Guid LICENSE_GUID_WINDOWS_WIP = new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");
  public static readonly Guid LICENSE_GUID_COMMERCIAL = new Guid("55500D41-3A41-4474-99B3-684032A4F4DF");
  public static readonly Guid LICENSE_GUID_MAC_WIP = new Guid("647CE25D-B13A-4D7C-8C66-F08C9BFA41DB");
}
