// Stand-in for the update and licence server. The real server cannot be had here: this class
// makes no network connection, reports that the server cannot be reached, and grants nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace CMUtils
{
    /// <summary>
    /// Asks the update and licence server for updates and licence changes. This stand-in always
    /// refuses: it touches no network and tells the user the server is not available.
    /// </summary>
    public class CMUpdater
    {
        /// <summary>
        /// Shows a message: alert type (0 information, else warning), whether a yes/no answer is
        /// wanted, title and text; returns the answer.
        /// </summary>
        public Func<byte, bool, string, string, bool> OnNotifyUser { get; set; }
        /// <summary>
        /// Called with the server's MAC and machine blacklists; returns false for a blacklisted
        /// machine.
        /// </summary>
        public Func<List<string>, List<string>, bool> CheckForUpdateCallback { get; set; }
        /// <summary>
        /// The program's preferences, which the server's answers would update.
        /// </summary>
        public object Preferences { get; set; }
        public string SerialNumber { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }

        private const string kNotAvailableTitle = "Update server not available";
        private const string kNotAvailableInfo = "The update and licence server cannot be reached from this copy of the program.";

        /// <summary>
        /// Checks for a newer version. A check the user asked for reports that the server is not
        /// available; an automatic check stays silent.
        /// </summary>
        /// <param name="autoCheck"></param>
        public void CheckForUpdate(bool autoCheck)
        {
            if (!autoCheck)
                OnNotifyUser?.Invoke(0, false, kNotAvailableTitle, kNotAvailableInfo);
        }

        /// <summary>
        /// Sends a request ("reset", "restore", ...) for the licence to the server. Nothing is
        /// sent; returns false.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public bool GetUpdates(string request)
        {
            return false;
        }

        /// <summary>
        /// Schedules the periodic update check. With no server there is nothing to schedule.
        /// </summary>
        public void ScheduleUpdateCheck()
        {
        }

        /// <summary>
        /// Returns the physical address of the first network interface that is up, as hex digits;
        /// empty when there is none.
        /// </summary>
        /// <returns></returns>
        public static string GetMACAddress()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic == null ? string.Empty : nic.GetPhysicalAddress().ToString();
        }

        /// <summary>
        /// Returns the Windows machine id (MachineGuid); empty when it cannot be read.
        /// </summary>
        /// <returns></returns>
        public static string GetMachineId()
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
