using System.Drawing;
using System.IO;

namespace Masslets.ImageProcess
{
    public class Converters
    {
        /// <summary>
        /// Decodes an encoded image (BMP, PNG, JPEG, GIF ...); the stream stays open for the
        /// image's lifetime, as Image.FromStream requires.
        /// </summary>
        public static Image byteArrayToImage(byte[] data)
        {
            return Image.FromStream(new MemoryStream(data));
        }
    }
}
