using System;

namespace Quavilor.Media.Imaging
{
    /// <summary>
    /// The SIIGBF flags of IShellItemImageFactory.GetImage.
    /// </summary>
    [Flags]
    public enum FileThumbnailOption
    {
        IconOnly = 0x04,
        ThumbnailOnly = 0x08
    }
}
