/*
 * Carries one HTTP download's objects between calls: the request, the response and its stream, the
 * target file stream, a read buffer and file details. The caller fills these in and closes them.
 */
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace LORVOTRA
{
    public class RequestState
    {
        const int BUFFER_SIZE = 2048;
        public byte[] BufferRead;
        public HttpWebRequest Request;
        public HttpWebResponse Response; 
        public Stream StreamResponse;
        public Stream LocalFileStream;

        public MyFileInfo FileInfo;

        public RequestState()
        {
            FileInfo = null;
            // Each instance gets its own 2048-byte buffer, so requests never share a read array.
            BufferRead = new byte[BUFFER_SIZE];
            LocalFileStream = null;
            Request = null;
            StreamResponse = null;
        }
    }
}
