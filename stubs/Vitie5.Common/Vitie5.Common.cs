// Stand-in for the maker's Vitie5.Common library, which is not to be had: only the two members that
// General.cs calls, handed on to what the program and the framework already have.
using System;

namespace Vitie5.Common
{
    public static class NativeClass
    {
        public static string ReadValue(string path, string section, string key)
        {
            return new IniHelper(path).Read(section, key);
        }
    }

    public static class VtEnvironment
    {
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }
}
