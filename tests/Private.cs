using System;
using System.IO;
using System.Reflection;

namespace AlsaVik.Tests
{
    // Reaches the helper's private static rules by name.
    internal static class Private
    {
        public static object Call(Type type, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        // Writes the bytes to a temporary file with the given extension, runs the rule on its path
        // and deletes the file.
        public static T OnFile<T>(string extension, byte[] data, Func<string, T> rule)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            try
            {
                File.WriteAllBytes(path, data);
                return rule(path);
            }
            finally { File.Delete(path); }
        }
    }

    // An exception that carries a given HRESULT, as the imaging layer and the key providers throw.
    internal class HrException : Exception
    {
        public HrException(uint hr, Exception inner) : base("0x" + hr.ToString("X8"), inner)
        {
            HResult = unchecked((int)hr);
        }
    }
}
