// Stand-in for System.Management (WMI), which Mono does not implement. Only the members Form1 calls:
// Win32_Service ChangeStartMode asks the SQL Server stand-in (stubs/sqlserver.py) through the service manager
// stand-in; Win32_Directory Uncompress has nothing to do on Linux, which has no compressed files.
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public readonly string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        readonly string className;
        readonly string key;

        public ManagementObject(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path)
        {
            // Class.Name='value' or Class.Name="value" with backslashes doubled
            Match m = Regex.Match(path.Path, "^(\\w+)\\.Name=(['\"])(.*)\\2$");
            className = m.Groups[1].Value;
            key = m.Groups[3].Value.Replace(@"\\", @"\");
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (className == "Win32_Service" && methodName == "ChangeStartMode")
            {
                ServiceManager.Ask("startmode " + key + " " + args[0]);
                return 0u;
            }
            throw new InvalidOperationException("Invalid method " + className + "." + methodName);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (className == "Win32_Directory" && methodName == "Uncompress")
            {
                if (!Directory.Exists(key))
                {
                    throw new InvalidOperationException("Not found");
                }
                return new ManagementBaseObject();
            }
            throw new InvalidOperationException("Invalid method " + className + "." + methodName);
        }

        public void Dispose()
        {
        }
    }
}
