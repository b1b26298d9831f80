// Stand-in of ServiceStack.Client's UploadFile (ServiceStack is not served here): one file part of a multipart upload.
using System.IO;

namespace ServiceStack
{
    public class UploadFile
    {
        public UploadFile(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; set; }
        public string FileName { get; set; }
        public string FieldName { get; set; }
        public string ContentType { get; set; }
    }
}
