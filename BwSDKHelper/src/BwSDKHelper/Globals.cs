/*
 * Shared constants: two GUID properties that build a new Guid on every read, plus a suffix string
 * and an area name.
 */
using System;

namespace BwSDKHelper
{
    public static class Globals
    {
        public static Guid BwLivePluginGuid => new Guid("BF1875E3-F8B5-4A93-B6D0-EFB6ED00332A");
        public static Guid BwRtspServerPluginGuid => new Guid("B815CCE4-A6E1-45DA-A3F3-1ABB34814BF4");
        public const string LiveSuffix = "_LIVE";
        public const string BodyWornAreaName = "Body Worn Live";
    }
}
