using System.Management;

namespace SpiralReaderWindowsH
{
    partial class LocalData
    {
        // The equipment id is the processor id that WMI reports; DecryptFile salts with its first ten characters.
        public static string GetProcId()
        {
            string procId = "";
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    procId = mo["ProcessorId"].ToString();
                    break;
                }
            }
            return procId;
        }
    }
}
