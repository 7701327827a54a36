// Stand-in for the phone platform's System.Windows.Application and
// System.Windows.Resources.StreamResourceInfo: a resource of the application's package is the file
// of that relative name in the application's base directory, and a missing one gives null.
using System;
using System.IO;

namespace System.Windows
{
    public class Application
    {
        public static Resources.StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, uriResource.OriginalString);
            if (!File.Exists(path))
            {
                return null;
            }
            return new Resources.StreamResourceInfo(File.OpenRead(path));
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream)
        {
            this.Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}
