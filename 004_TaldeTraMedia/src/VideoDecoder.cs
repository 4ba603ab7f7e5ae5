using FFmpeg.AutoGen;

namespace TaldeTra.Media;

/// <summary>
/// Læser en videofil billede for billede via FFmpeg.
///
/// Afkodningen sker på grafikkortet når det er muligt, og billederne omsættes
/// til videoens fulde størrelse i 32 bit BGRA.
/// </summary>
public sealed unsafe partial class VideoDecoder : IDisposable
{
    /// <summary>Fejlnummeret for «ressource midlertidigt optaget»; FFmpeg returnerer det negeret.</summary>
    private const int EAGAIN = 11;

    private const int SwsBilinear = 2;

    private readonly string _path;
    private readonly bool _allowHardware;

    private AVFormatContext* _format;
    private AVCodecContext* _codec;
    private AVBufferRef* _hwDevice;
    private AVFrame* _frame;
    private AVFrame* _cpuFrame;
    private AVPacket* _packet;
    private SwsContext* _sws;
    /// <summary>
    /// Source width, height and pixel format that _sws was built for.
    /// </summary>
    private (int Width, int Height, AVPixelFormat Format) _swsFor;

    private int _streamIndex;
    private double _timeBase;
    /// <summary>
    /// Stream start in time-base units. It is subtracted so reported times begin at 0; an unknown
    /// start counts as 0.
    /// </summary>
    private long _startPts;

    /// <summary>Sand når pakkerne er løbet tør; dekoderen skal så tømmes for billeder der blev liggende.</summary>
    private bool _draining;

    /// <summary>Tidspunktet efter en søgning; billeder før det springes over.</summary>
    private double _skipUntil = double.NegativeInfinity;

    /// <summary>
    /// Previous frame time; a frame without a timestamp is placed one frame after it.
    /// </summary>
    private double _lastTime = double.NegativeInfinity;

    /// <summary>Den dekoder FFmpeg brugte til filen, f.eks. «h264».</summary>
    public string CodecName { get; private set; } = "";

    /// <exception cref="MediaException">Filen kan ikke åbnes eller indeholder ingen video.</exception>
    public VideoDecoder(string path, bool allowHardware = true)
    {
        if (!FFmpegLibrary.EnsureLoaded())
            throw new MediaException(FFmpegLibrary.Problem ?? "FFmpeg er ikke tilgængelig.");

        _path = path;
        _allowHardware = allowHardware;
        // Open can fail halfway. Close frees whatever was already allocated, because a throwing
        // constructor leaves no object to call Dispose on.
        try
        {
            Open();
        }
        catch
        {
            Close();
            throw;
        }
    }

    /// <summary>Videoens bredde i billedpunkter.</summary>
    public int Width { get; private set; }

    /// <summary>Videoens højde i billedpunkter.</summary>
    public int Height { get; private set; }

    /// <summary>Varighed i sekunder; <c>0</c> når videoen ikke indeholder et opgjort tal.</summary>
    public double Duration { get; private set; }

    /// <summary>Videoens bildrate.</summary>
    public double FrameRate { get; private set; }

    /// <summary>Om videoen afkodes på grafikkortet.</summary>
    public bool IsHardwareAccelerated { get; private set; }

    private void Open()
    {
        AVFormatContext* format = null;
        Check(ffmpeg.avformat_open_input(&format, _path, null, null), "Filen kan ikke åbnes");
        // On failure FFmpeg frees the context and leaves it null, so it is stored only after
        // success.
        _format = format;

        Check(ffmpeg.avformat_find_stream_info(_format, null), "Filens indhold kan ikke læses");

        AVCodec* codec = null;
        _streamIndex = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
        if (_streamIndex < 0 || codec == null)
            throw new MediaException("Filen indeholder ingen video, som TaldeTra kan afspille.");

        AVStream* stream = _format->streams[_streamIndex];

        _codec = ffmpeg.avcodec_alloc_context3(codec);
        Check(ffmpeg.avcodec_parameters_to_context(_codec, stream->codecpar), "Videoens format kan ikke læses");

        // 0 lets FFmpeg choose the number of decoding threads.
        _codec->thread_count = 0;

        if (_allowHardware)
        {
            AVBufferRef* hw = null;
            // If no D3D11VA device can be created, decoding continues in software without an
            // error.
            if (ffmpeg.av_hwdevice_ctx_create(&hw, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA, null, null, 0) >= 0)
            {
                _hwDevice = hw;
                // The codec gets its own reference; _hwDevice keeps this one for Close.
                _codec->hw_device_ctx = ffmpeg.av_buffer_ref(hw);
            }
        }

        // The device must be attached before the decoder is opened.
        Check(ffmpeg.avcodec_open2(_codec, codec, null), "Videoens dekoder kan ikke startes");

        _frame = ffmpeg.av_frame_alloc();
        _cpuFrame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();

        _timeBase = ffmpeg.av_q2d(stream->time_base);
        _startPts = stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : stream->start_time;

        Width = _codec->width;
        Height = _codec->height;
        if (Width <= 0 || Height <= 0)
            throw new MediaException("Videoen har ingen gyldig størrelse.");

        double frameRate = ffmpeg.av_q2d(ffmpeg.av_guess_frame_rate(_format, stream, null));
        // Used for missing timestamps and the seek tolerance, so an absent or absurd guess falls
        // back to 25.
        FrameRate = frameRate is > 0 and < 1000 ? frameRate : 25;

        // The container duration is in microseconds: 12_500_000 gives 12.5 s.
        Duration = _format->duration > 0 ? _format->duration / 1_000_000.0 : 0;

        CodecName = new string((sbyte*)codec->name);
        // Reset because Seek can reopen the file.
        _draining = false;
        _lastTime = double.NegativeInfinity;
    }

    /// <summary>
    /// Læser næste billede. Returnerer <c>false</c> ved filens ende.
    /// Billedet hentes med <see cref="CopyFrameTo"/>, og <paramref name="time"/> angiver hvornår
    /// det skal vises, i sekunder fra videoens start.
    /// </summary>
    public bool ReadFrame(out double time)
    {
        System.ObjectDisposedException.ThrowIf(_format == null, this);

        while (true)
        {
            // Frames already inside the decoder are taken first; only EAGAIN leads to reading
            // another packet.
            int received = ffmpeg.avcodec_receive_frame(_codec, _frame);
            if (received == 0)
            {
                // Example: pts 3000, start 1000 and time base 1/1000 give 2.0 s. Without a pts at
                // 25 fps, a previous time of 2.0 gives 2.04, and the first such frame gets 0.
                long pts = _frame->best_effort_timestamp;
                time = pts == ffmpeg.AV_NOPTS_VALUE
                    ? (double.IsNegativeInfinity(_lastTime) ? 0 : _lastTime + 1 / FrameRate)
                    : (pts - _startPts) * _timeBase;
                _lastTime = time;
                IsHardwareAccelerated = _frame->hw_frames_ctx != null;

                // Half a frame of tolerance: after Seek(10) at 25 fps, frames before 9.98 s are
                // dropped.
                if (time < _skipUntil - 0.5 / FrameRate)
                {
                    ffmpeg.av_frame_unref(_frame);
                    continue;
                }

                _skipUntil = double.NegativeInfinity;
                return true;
            }

            if (received == ffmpeg.AVERROR_EOF)
            {
                time = 0;
                return false;
            }
            // EAGAIN means the decoder needs input. EOF was handled above, and any other error
            // throws.
            if (received != -EAGAIN)
                Check(received, "Videoen kan ikke dekodes");

            int read = ffmpeg.av_read_frame(_format, _packet);
            if (read == ffmpeg.AVERROR_EOF)
            {
                if (_draining)
                {
                    time = 0;
                    return false;
                }

                _draining = true;
                // A null packet puts the decoder in drain mode. It then returns the frames it
                // still holds and finally AVERROR_EOF, and a second end of file after that means
                // nothing is left.
                ffmpeg.avcodec_send_packet(_codec, null);
                continue;
            }
            Check(read, "Filen kan ikke læses");

            // Packets from other streams are discarded.
            if (_packet->stream_index != _streamIndex)
            {
                ffmpeg.av_packet_unref(_packet);
                continue;
            }

            int sent = ffmpeg.avcodec_send_packet(_codec, _packet);
            // The decoder keeps its own reference, so the packet is released at once.
            ffmpeg.av_packet_unref(_packet);

            // Damaged data is tolerated so one bad packet does not stop playback.
            if (sent < 0 && sent != -EAGAIN && sent != ffmpeg.AVERROR_INVALIDDATA)
                Check(sent, "Videoen kan ikke dekodes");
        }
    }

    /// <summary>
    /// Skriver det sidst læste billede ind i et hukommelsesområde i 32 bit BGRA i videoens fulde størrelse,
    /// én pixelrække pr. <paramref name="stride"/> bytes.
    /// </summary>
    public void CopyFrameTo(byte* destination, int stride)
    {
        System.ObjectDisposedException.ThrowIf(_format == null, this);

        AVFrame* source = _frame;

        // Et billede afkodet på grafikkortet skal flyttes til almindelig hukommelse
        // inden det kan omsættes; farverummet følger med.
        if (_frame->hw_frames_ctx != null)
        {
            // Clears the previously transferred image so the transfer fills fresh buffers.
            ffmpeg.av_frame_unref(_cpuFrame);
            Check(ffmpeg.av_hwframe_transfer_data(_cpuFrame, _frame, 0), "Billedet kan ikke hentes fra grafikkortet");
            _cpuFrame->colorspace = _frame->colorspace;
            _cpuFrame->color_range = _frame->color_range;
            source = _cpuFrame;
        }

        AVPixelFormat format = (AVPixelFormat)source->format;
        var key = (source->width, source->height, format);

        // The output is always Width × Height from Open, so a stream that changes size is scaled
        // back to it.
        if (_sws == null || _swsFor != key)
        {
            if (_sws != null)
                ffmpeg.sws_freeContext(_sws);

            _sws = ffmpeg.sws_getContext(source->width, source->height, format,
                Width, Height, AVPixelFormat.AV_PIX_FMT_BGRA,
                SwsBilinear, null, null, null);
            if (_sws == null)
                throw new MediaException("Videoens farveformat kan ikke omsættes.");
            _swsFor = key;
            // Colour details are applied only when the context is rebuilt.
            ApplyColorSpace(source);
        }

        byte*[] srcData = source->data;
        int[] srcStride = source->linesize;
        // BGRA is one packed plane, so only the first pointer and stride are used. The destination
        // needs Height rows of at least Width × 4 bytes; a width of 1920 needs a stride of at
        // least 7680.
        var dstData = new byte*[] { destination, null, null, null };
        int[] dstStride = [stride, 0, 0, 0];

        // sws_scale returns the number of output rows written.
        if (ffmpeg.sws_scale(_sws, srcData, srcStride, 0, source->height, dstData, dstStride) <= 0)
            throw new MediaException("Videoens billede kan ikke omsættes.");
    }

    /// <summary>
    /// Stiller videoen så næste billede der læses er det ved <paramref name="seconds"/>.
    /// En søgning lander på et nøglebillede, og billederne derfra og frem springes over.
    /// </summary>
    public void Seek(double seconds)
    {
        System.ObjectDisposedException.ThrowIf(_format == null, this);

        seconds = Math.Max(0, seconds);
        // Example: 2.5 s at time base 1/90000 with start 0 gives 225000.
        long target = _startPts + (long)Math.Round(seconds / _timeBase);

        // BACKWARD lands on the keyframe at or before the target, and frames before the target are
        // then dropped through _skipUntil.
        if (ffmpeg.av_seek_frame(_format, _streamIndex, target, ffmpeg.AVSEEK_FLAG_BACKWARD) < 0)
        {
            // Kan der ikke søges i filen, åbnes den forfra.
            Close();
            // Decoding then starts from the beginning, and every frame before the target is
            // decoded and dropped.
            Open();
        }
        else
        {
            // Drops frames still buffered from before the seek.
            ffmpeg.avcodec_flush_buffers(_codec);
            _draining = false;
        }

        _lastTime = double.NegativeInfinity;
        _skipUntil = seconds;
    }

    private static void Check(int result, string what)
    {
        if (result >= 0)
            return;

        // av_strerror writes a NUL-terminated message within the 256 bytes.
        byte* message = stackalloc byte[256];
        ffmpeg.av_strerror(result, message, 256);
        string reason = new((sbyte*)message);
        throw new MediaException($"{what} ({reason}).");
    }

    /// <summary>
    /// Every pointer is nulled after freeing, so Close can run again after a reopen or a second
    /// Dispose.
    /// </summary>
    private void Close()
    {
        if (_sws != null)
        {
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
        }
        if (_packet != null)
        {
            // Copied to a local because the free functions take the pointer's address, and a class
            // field would need pinning.
            AVPacket* p = _packet;
            ffmpeg.av_packet_free(&p);
            _packet = null;
        }
        if (_frame != null)
        {
            AVFrame* p = _frame;
            ffmpeg.av_frame_free(&p);
            _frame = null;
        }
        if (_cpuFrame != null)
        {
            AVFrame* p = _cpuFrame;
            ffmpeg.av_frame_free(&p);
            _cpuFrame = null;
        }
        if (_codec != null)
        {
            AVCodecContext* p = _codec;
            ffmpeg.avcodec_free_context(&p);
            _codec = null;
        }
        if (_hwDevice != null)
        {
            AVBufferRef* p = _hwDevice;
            ffmpeg.av_buffer_unref(&p);
            _hwDevice = null;
        }
        if (_format != null)
        {
            AVFormatContext* p = _format;
            ffmpeg.avformat_close_input(&p);
            _format = null;
        }

        // Forces a fresh conversion context after a reopen.
        _swsFor = default;
    }

    public void Dispose() => Close();
}
