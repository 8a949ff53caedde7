using System.IO;

namespace FlashReader
{
    /// <summary>
    /// Log lines are appended to a file in the working directory and flushed per call, so nothing
    /// buffered is lost on a crash.
    /// </summary>
    public class FRLog
    {
        /// <summary>
        /// Each instance closes the static writer and reopens it on the same file;
        /// only the static writer is used by Write.
        /// </summary>
        public FRLog()
        { 
            FileName = "JaldeZa.txt";
            logWriter.Dispose();
            logWriter = new StreamWriter(FileName, true);
        }
        
        public static void Write(string str)
        {
            logWriter.WriteLine(str);
            logWriter.Flush();
        }
        
        public static string FileName = "JaldeZa.txt";
 
        private static TextWriter logWriter = new StreamWriter(FileName, true);
    }
}
