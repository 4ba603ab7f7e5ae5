using FFmpeg.AutoGen;

namespace TaldeTra.Media;

public sealed unsafe partial class VideoDecoder
{
    /// <summary>
    /// Tells the conversion which YUV matrix and range the source frame uses. The BGRA output is
    /// always full range.
    /// </summary>
    private void ApplyColorSpace(AVFrame* source)
    {
        int colorSpace = source->colorspace == AVColorSpace.AVCOL_SPC_UNSPECIFIED
            ? ffmpeg.SWS_CS_DEFAULT
            : (int)source->colorspace;
        int sourceRange = source->color_range == AVColorRange.AVCOL_RANGE_JPEG ? 1 : 0;

        var sourceTable = new int_array4();
        var destinationTable = new int_array4();
        int* sourceCoefficients = ffmpeg.sws_getCoefficients(colorSpace);
        int* destinationCoefficients = ffmpeg.sws_getCoefficients(ffmpeg.SWS_CS_DEFAULT);
        for (uint i = 0; i < 4; i++)
        {
            sourceTable[i] = sourceCoefficients[i];
            destinationTable[i] = destinationCoefficients[i];
        }

        ffmpeg.sws_setColorspaceDetails(_sws, sourceTable, sourceRange, destinationTable, 1, 0, 1 << 16, 1 << 16);
    }
}
