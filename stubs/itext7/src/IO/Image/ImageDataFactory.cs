// Stand-in for the itext7 package (not served here): loads image data from a file path.
using System.IO;

namespace iText.IO.Image
{
    public static class ImageDataFactory
    {
        public static ImageData Create(string filename)
        {
            return new ImageData(File.ReadAllBytes(filename));
        }
    }
}
