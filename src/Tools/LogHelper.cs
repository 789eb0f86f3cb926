/*
 * Appends timestamped lines, tagged with a caller label, to a daily log file named from the
 * current date.
 */
using System;
using System.IO;

namespace DeflectiveArmor
{

    public class LogHelper
    {
        static string thePath = "*";

        public static void WriteToFile(string errorMessage, string className, string optionalPath = "*")
        {
            DateTime dt = DateTime.Now;
            string formatFull = string.Format("{0:yyyy-MM-dd}", dt);
            string logFileName = string.Format("MW_{0}.log", formatFull);
            logFileName = logFileName.Replace("/", "-");

            // The folder becomes fixed on the first call whose path is not "*"; later paths are
            // ignored.
            if (thePath == "*")
                thePath = optionalPath;

            string logPathFull =
                string.Format("{0}{1}", thePath, logFileName);
            if (!Directory.Exists(thePath))
            {
                Directory.CreateDirectory(thePath);
            }

            if (!File.Exists(logPathFull))
            {
                // Creates the file if it is missing, then the writer below opens it in append
                // mode.
                File.Create(logPathFull).Close();
            }

            using (StreamWriter writer = new StreamWriter(logPathFull, true))
            {
                writer.WriteLine(string.Format("[{0} ON {1}] : {2}", DateTime.Now, className, errorMessage));
            }
        }
    }
}
