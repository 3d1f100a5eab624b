// The help pages are local files and open for real. The web pages (news, newsletter, sales,
// registration, support, updates, release notes, video tutorials, guides) belong to the maker's
// website, which this build cannot reach: those calls are a stand-in that tells the user so.
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace CMUtils
{
    /// <summary>
    /// Opens the program's help: local help pages, and the pages of the product's website.
    /// </summary>
    public static class CMHelpUtils
    {
        /// <summary>
        /// The name of the help folder beside the program.
        /// </summary>
        public static string HelpDirectory { get; set; } = "Help";

        /// <summary>
        /// Returns the full path of a page of the local help, for the help viewer.
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public static string OpenHelpPage(string page)
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(CMHelpUtils).Assembly;
            return Path.Combine(Path.GetDirectoryName(assembly.Location), HelpDirectory, page);
        }

        public static void OpenUsersGuide(string product) => ShowNotAvailable("The user's guide");
        public static void OpenTutorial(string product) => ShowNotAvailable("The tutorial");
        public static void OpenVideoTutorials(string product) => ShowNotAvailable("The video tutorials");
        public static void OnReleaseNotesCommand(string product, int majorVersion) => ShowNotAvailable("The release notes");
        public static void OpenWebMain() => ShowNotAvailable("The product website");
        public static void OpenWebNews() => ShowNotAvailable("The news page");
        public static void OpenWebNewsletter() => ShowNotAvailable("The newsletter page");
        public static void OpenWebSales() => ShowNotAvailable("The sales page");
        public static void OpenWebSupportResources() => ShowNotAvailable("The support resources");
        public static void OpenWebUpdates() => ShowNotAvailable("The updates page");
        public static void OpenRegister(string program, string version, int serialNumber) => ShowNotAvailable("Online registration");
        public static void OpenRequestTechnicalSupport(string program, string version, int serialNumber) => ShowNotAvailable("The technical support request");

        private static void ShowNotAvailable(string what)
        {
            MessageBox.Show(what + " is on the product's website, which this copy of the program cannot reach.",
                "Not available", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
