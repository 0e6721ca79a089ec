// Stand-in for the installation's StdSetupUtils startup header writer (see README).
using System.IO;
using System.Text;

namespace StdSetupUtils
{
    /// <summary>
    /// Writes into a setup executable the header naming its main package and product.
    /// </summary>
    public static class StdSetupHeader
    {
        /// <summary>
        /// Appends "\n[StdSetup]\nPackage=&lt;package file name&gt;\nProduct=&lt;product name&gt;\n" (UTF-8) to the executable;
        /// the package lies beside the executable, so only its file name is kept.
        /// </summary>
        public static void AddPEStartupHeader(string exe, string packagePath, string productName)
        {
            string header = "\n[StdSetup]\nPackage=" + Path.GetFileName(packagePath) + "\nProduct=" + productName + "\n";
            byte[] bytes = new UTF8Encoding(false).GetBytes(header);
            using (FileStream stream = new FileStream(exe, FileMode.Append, FileAccess.Write))
                stream.Write(bytes, 0, bytes.Length);
        }
    }
}
