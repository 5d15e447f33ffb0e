using System.Diagnostics;
using System.IO;

namespace BuildToolV2
{
    public class FileOperators
    {
        /// <summary>
        /// Runs the command through the command processor with no window and returns its standard
        /// output once it has finished.
        /// </summary>
        public static string ExecuteCommandSyncDelegate(ref object command)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo("cmd", "/c " + command);
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.CreateNoWindow = true;

            using (Process proc = Process.Start(procStartInfo))
            {
                string result = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return result;
            }
        }

        /// <summary>
        /// True while another handle holds the file, so it cannot be opened for exclusive read and
        /// write.
        /// </summary>
        public bool IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
}
