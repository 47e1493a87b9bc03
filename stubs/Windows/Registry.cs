// Stand-in for the Windows registry: a value is read from the environment variable named like it
// (InstallPath, PortSvce, Edition), else the default is returned.
namespace Microsoft.Win32
{
    public static class Registry
    {
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Environment.GetEnvironmentVariable(valueName) ?? defaultValue;
        }
    }
}
