using System;
using System.Linq;
using System.Management;
using System.Text;

namespace AlreDor.Utils {
    /// <summary>
    /// What the graphics cards of this machine report through WMI (Win32_VideoController).
    /// </summary>
    internal static class SystemInfo {
        /// <summary>
        /// One block per card: its name and driver, and with detailed also its video processor,
        /// memory and current mode. Any WMI failure is logged and reported in the text.
        /// </summary>
        public static string GraphicsCardInformation(bool detailed) {
            var text = new StringBuilder();
            try {
                foreach (ManagementBaseObject card in VideoControllers()) {
                    text.AppendLine(String.Format("Name: {0}", card["Name"]));
                    text.AppendLine(String.Format("Driver version: {0}", card["DriverVersion"]));
                    text.AppendLine(String.Format("Driver date: {0}", card["DriverDate"]));
                    if (detailed) {
                        text.AppendLine(String.Format("Video processor: {0}", card["VideoProcessor"]));
                        text.AppendLine(String.Format("Adapter RAM: {0} MB", MegaBytes(card["AdapterRAM"])));
                        text.AppendLine(String.Format("Video mode: {0}", card["VideoModeDescription"]));
                    }
                    text.AppendLine();
                }
            }
            catch (Exception ex) {
                Logger.Instance.ErrorFormat("Graphics card information: {0}", ex.Message);
                text.AppendLine("The graphics card information is not available.");
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// The largest video memory of any card, in MB; 0 when it is unknown.
        /// </summary>
        public static uint MaxVRAMAvailable() {
            try {
                return VideoControllers().Select(card => MegaBytes(card["AdapterRAM"])).DefaultIfEmpty(0u).Max();
            }
            catch (Exception ex) {
                Logger.Instance.ErrorFormat("Video memory: {0}", ex.Message);
                return 0;
            }
        }

        private static ManagementBaseObject[] VideoControllers() {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController")) {
                return searcher.Get().Cast<ManagementBaseObject>().ToArray();
            }
        }

        private static uint MegaBytes(object bytes) {
            return bytes == null ? 0 : (uint)(Convert.ToUInt64(bytes) / (1024 * 1024));
        }
    }
}
