using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.VisualBasic.Devices;

namespace Monitoring
{
    public class Tools
    {
        /// <summary>
        /// Zero means not yet measured; the total is cached after the first read.
        /// </summary>
        static int _pcRamMb = 0;

        private Tools()
        {

        }

        /// <summary>
        /// One searcher per WMI class, reused across calls. Plain Dictionary without locking, so
        /// concurrent first calls for the same class can collide on Add.
        /// </summary>
        private static IDictionary<string, ManagementObjectSearcher> _managementObjectSearcherDictionary = new Dictionary<string, ManagementObjectSearcher>();

        /// <summary>
        /// Получить название операционной системы локального ПК
        /// </summary>
        /// <returns>Название операционной системы локального ПК</returns>
        public static string GetOperationSystemName()
        {
            string osName = string.Empty;
            try
            {
                // Each part comes from a separate query; a part that fails yields an empty string,
                // giving results such as ", 10.0, 64-bit".
                osName += Tools.GetSystemComponent("Win32_OperatingSystem", "Caption");
                osName += ", ";
                osName += Tools.GetSystemComponent("Win32_OperatingSystem", "Version");
                osName += ", ";
                osName += Tools.GetSystemComponent("Win32_OperatingSystem", "OSArchitecture");

            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
            return osName;
        }

        /// <summary>
        /// Получить название процессора локального ПК
        /// </summary>
        public static string GetProcessorName()
        {
            try
            {
                return Tools.GetSystemComponent("Win32_Processor", "Name");
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
            return string.Empty;
        }

        /// <summary>
        /// Получить версию операционной системы
        /// </summary>
        /// <returns>Название операционной системы</returns>
        public static string GetOperationSystemName_old()
        {
            System.OperatingSystem osInfo = Environment.OSVersion;
            Version ver = osInfo.Version;
            String os = "";
            if (osInfo.Platform == System.PlatformID.Win32Windows)
            {  // ОС семейства Windows 95 
                switch (ver.Minor)
                {
                    case 0: os = "95"; break;
                    // Windows 98 SE is build 2222 ("2222A"), the first edition 1998.
                    case 10: os = ver.Build == 2222 ? "98SE" : "98"; break;
                    case 90: os = "Me"; break;
                }
            }
            else if (osInfo.Platform == System.PlatformID.Win32NT)
            {  // ОС семейства Windows NT
                switch (ver.Major)
                {
                    case 3: os = "NT 3.51"; break;
                    case 4: os = "NT 4.0"; break;
                    case 5: os = ver.Minor == 0 ? "2000" : "XP"; break;
                    case 6:
                        switch (ver.Minor)
                        {
                            case 2: os = "8"; break;
                            case 1: os = "7"; break;
                            case 0: os = "Vista"; break;
                            // Any 6.x minor above 2 is reported as 8.1.
                            default: os = "8.1"; break;
                        }
                        break;
                    case 10: os = "10"; break;
                }
            }
            // Unrecognised platforms or versions return an empty string.
            if (os != "")
            {  // выводим полученные данные
                os = "Windows " + os;
                if (osInfo.ServicePack != "")
                {
                    os = os + " " + osInfo.ServicePack;
                }
                os = os + " " + (Environment.Is64BitOperatingSystem ? 64 : 32).ToString() + "-bit";
                os = os + " (" + osInfo.ToString() + ")";                
            }
            return os;            
        }

        /// <summary>
        /// Получить общий размер оперативной памяти локального (!) ПК, в ГБ
        /// </summary>
        /// <returns>Размер оперативной памяти в ГБ</returns>
        public static int GetTotalRamGb()
        {
            // Adding 0.5 before conversion rounds to the nearest GB, e.g. 16290 MB / 1024 = 15.9 →
            // 16.4 → 16.
            return Convert.ToInt32((Tools.GetTotalRamMb() / 1024.0) + 0.5);
        }

        /// <summary>
        /// Получить общий размер оперативной памяти локального (!) ПК, в МБ
        /// </summary>
        /// <returns>Размер оперативной памяти в МБ</returns>
        public static int GetTotalRamMb()
        {
            // Total memory does not change while running, so it is read only once; a result that
            // rounds to 0 would be re-read each time.
            if (_pcRamMb == 0)
            {
                ComputerInfo ci = new ComputerInfo();
                // Bytes to MB rounded to nearest: 17079205888 / 1048576 = 16288.0 → 16288.
                // Convert.ToInt32 overflows above about 2 PB.
                _pcRamMb = Convert.ToInt32(ci.TotalPhysicalMemory / Math.Pow(1024, 2) + 0.5);
            }

            return _pcRamMb;
        }

        /// <summary>
        /// Получить размер доступной оперативной памяти на ПК, в МБ
        /// </summary>
        /// <returns>Размер доступной оперативной памяти в МБ</returns>
        public static int GetAvailableRamMb()
        {
            // Free memory changes constantly, so unlike the total it is never cached.
            ComputerInfo ci = new ComputerInfo();
            return Convert.ToInt32(ci.AvailablePhysicalMemory / Math.Pow(1024, 2) + 0.5);
        } 

        /// <summary>
        /// Получить информацию о системном компоненте стационарного Windows-компьютера
        /// </summary>
        /// <param name="hwclass">The hwclass.</param>
        /// <param name="propertyName">The WMI property whose value is read.</param>
        /// <returns>System.String - информация о системном компоненте</returns>
        public static string GetSystemComponent(string hwclass, string propertyName)
        {
            try
            {
                ManagementObjectSearcher mos = null;
                if (!_managementObjectSearcherDictionary.ContainsKey(hwclass))
                {
                    mos = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM " + hwclass);
                    _managementObjectSearcherDictionary.Add(hwclass, mos);
                }
                else
                {
                    mos = _managementObjectSearcherDictionary[hwclass];
                }
                // Only the first returned instance is used; on machines with several processors
                // only the first one's value is returned.
                using (ManagementObjectCollection results = mos.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // A missing property throws ManagementException, logged below; a null value
                        // becomes an empty string.
                        using (mo)
                        {
                            return Convert.ToString(mo[propertyName]);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
            return string.Empty;
        }
    }
}
