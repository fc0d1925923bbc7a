using System;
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
