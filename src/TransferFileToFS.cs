using System;
using System.IO;

namespace UpdateService
{
    /// <summary>
    /// Single-call remoting object through which a client sends a file to this machine, a block per
    /// call.
    /// </summary>
    public class TransferFileToFS : MarshalByRefObject
    {
        /// <summary>
        /// Appends the block to the file, creating it on the first call. Returns whether the write
        /// succeeded.
        /// </summary>
        public bool WriteBlock(string filePath, byte[] block)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Append, FileAccess.Write))
                {
                    stream.Write(block, 0, block.Length);
                }
                return true;
            }
            catch (Exception e)
            {
                ServerObject.Log("Error writing to " + filePath + ": " + e.Message);
                return false;
            }
        }
    }
}
