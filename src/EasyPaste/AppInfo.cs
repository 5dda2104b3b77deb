/*
 * Exposes the application's version string as one read-only static property.
 */
using System;

namespace EasyPaste
{
    public static class AppInfo
    {
        public static string Version { get; } = "1.0.3";
    }
}
