using System;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Imaging
{
    /// <summary>The picture pages' New Pg: a blank page of the remembered size and background.</summary>
    public static class ImageEditor
    {
        /// <summary>
        /// Makes the next page of this picture's format as a blank picture. size and transparent
        /// are the remembered New Pg choice; "same" takes this picture's own size, so the picture
        /// is read first. False when it cannot be read.
        /// </summary>
        public static bool NewPage(MainWindow owner, ClipboardPayload p, string fmt, string size, bool transparent)
        {
            try
            {
                byte[] bytes = p.Bytes is { Length: > 0 } ? p.Bytes : MediaVault.ReadAllBytes(p.FilePath);
                var picture = ImageCodec.Load(bytes, fmt)[0].Image;
                Logger.Log($"[NewPg] {fmt} page from a {picture.Width}x{picture.Height} picture, size '{size}', {(transparent ? "transparent" : "white")}");
                owner.RequestNewPicturePage(fmt, picture.Width, picture.Height);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[NewPg] picture could not be read: " + ex.Message);
                return false;
            }
        }
    }
}
