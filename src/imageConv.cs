using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace DesktopSharing
{
    public class imageConv
    {
        //ritorna l'immagine come esce dalla compressione JPEG alla qualità data
        public Bitmap convertToJpeg(Bitmap immagine, long qualita)
        {
            // A Bitmap read from a stream needs that stream for its lifetime. The copy frees it,
            // and using disposes the stream-bound one.
            using (Bitmap jpeg = new Bitmap(convertCropToJpeg(immagine, qualita)))
            {
                //la copia è a 32 bpp: Mono non disegna nei form le bitmap a 24 bpp del decoder JPEG
                return new Bitmap(jpeg);
            }
        }

        //ritorna i byte JPEG della crop alla qualità data
        public MemoryStream convertCropToJpeg(Bitmap crop, long qualita)
        {
            // If no JPEG encoder is listed, jpeg stays null.
            ImageCodecInfo jpeg = null;
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == ImageFormat.Jpeg.Guid) jpeg = codec;
            }
            EncoderParameters parametri = new EncoderParameters(1);
            // Quality is passed as a long, on the 0 to 100 scale of the JPEG encoder.
            parametri.Param[0] = new EncoderParameter(Encoder.Quality, qualita);

            // The caller owns the returned stream.
            MemoryStream memCrop = new MemoryStream();
            crop.Save(memCrop, jpeg, parametri);
            //riporto lo stream all'inizio, da dove il decoder di convertToJpeg legge
            memCrop.Position = 0;
            return memCrop;
        }
    }
}
