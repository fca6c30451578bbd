// Stand-in for System.Management (WMI, which Mono doesn't implement): answers only Win32_Processor's ProcessorId,
// with an id derived from this machine's processor description in /proc/cpuinfo.
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (query.IndexOf("Win32_Processor", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new NotSupportedException("Only Win32_Processor is answered here: " + query);
            }
            return new ManagementObjectCollection();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            yield return new ManagementObject();
        }
    }

    public class ManagementObject
    {
        // Fields of the first processor that describe the chip and don't change between runs (x86, then ARM).
        private static readonly string[] StableKeys =
        {
            "vendor_id", "cpu family", "model", "model name", "stepping", "flags",
            "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision", "Features",
        };

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "ProcessorId")
                {
                    throw new NotSupportedException("Win32_Processor." + propertyName + " is not answered here.");
                }
                // 16 upper-case hex characters: the start of a SHA-256 of the first processor's fields.
                var fields = File.ReadAllLines("/proc/cpuinfo")
                    .TakeWhile(line => line.Trim().Length > 0)
                    .Where(line => line.Contains(':') && StableKeys.Contains(line.Substring(0, line.IndexOf(':')).Trim()));
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", fields)));
                    return string.Concat(hash.Take(8).Select(b => b.ToString("X2")));
                }
            }
        }
    }
}
