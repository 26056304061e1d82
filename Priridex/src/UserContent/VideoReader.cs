using System.Drawing;

namespace Priridex.UserContent
{
    public static class VideoReader
    {
        /// <summary>
        /// The video's width and height, empty where the file can't be read
        /// </summary>
        public static Rectangle GetVideoDimensions(string path)
        {
            try
            {
                using (TagLib.File video = TagLib.File.Create(path))
                {
                    return new Rectangle(0, 0, video.Properties.VideoWidth, video.Properties.VideoHeight);
                }
            }
            catch
            {
                return Rectangle.Empty;
            }
        }

        /// <summary>
        /// True for a 16:9 video
        /// </summary>
        public static bool IsAspectRatioValid(Rectangle dimensions)
        {
            return dimensions.Height > 0 && dimensions.Width * 9 == dimensions.Height * 16;
        }
    }
}
