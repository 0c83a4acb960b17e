/*
 * Holds plugin constants; each string property builds a new byte array on every read and passes it
 * to b.a, so no result is cached.
 */
using System;

namespace MelveVo.Plugin.Misc.SageAccounting
{
    public static class PluginLog
    {
        public static string SystemName => b.a(new byte[] { 96, 97, 96, 101, 98, 103, 46, 97, 64, 57, 104, 109, 104, 105, 107 });
        /// <summary>
        /// These three arrays match SystemName's except for the eighth byte.
        /// </summary>
        public static string SystemName2 => b.a(new byte[] { 96, 97, 96, 101, 98, 103, 46, 104, 64, 57, 104, 109, 104, 105, 107 });
        public static string SystemName2All => b.a(new byte[] { 96, 97, 96, 101, 98, 103, 46, 105, 64, 57, 104, 109, 104, 105, 107 });
        public static string SystemName3 => b.a(new byte[] { 96, 97, 96, 101, 98, 103, 46, 106, 64, 57, 104, 109, 104, 105, 107 });
        public static string Folder => b.a(new byte[] { 98, 97, 100, 103 });
        public const int ReleaseVersion = 101;

        /// <summary>
        /// Built anew on each read, with DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);

    }
}
