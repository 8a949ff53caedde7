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
            stringWriter.Dispose();
            stringWriter = new StreamWriter(FileName, true);
        }
        
        public static void Write(string str)
        {
            stringWriter.WriteLine(str);
            stringWriter.Flush();
        }
        
        public static string FileName = "JaldeZa.txt";
 
        private static TextWriter stringWriter = new StreamWriter(FileName, true);
    }
}
