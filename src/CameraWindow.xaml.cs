/*
 * Shows a live camera preview and decodes QR codes from it, handing each new code text to a
 * caller-supplied import callback. StartAsync picks the first colour camera and subscribes
 * FrameArrived, which decodes on the capture thread and marshals pixels and any decoded text to
 * ShowFrame on the UI thread. ShowFrame paints the preview, passes unseen texts to the callback
 * and tracks batch progress. The window closes once every index of the current batch has been
 * imported, and closing triggers StopAsync, which releases the reader and the capture device.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using ZXing;

namespace AuthCodeDesk;

/// <summary>
/// Shows the camera and hands each newly decoded QR text to the import once; with a multi-code batch
/// it stays open until every code of the batch is in.
/// </summary>
public partial class CameraWindow : Window
{
    private readonly Func<string, QrImportOutcome> _onCode;
    private readonly Action<int, int> _onFrame;
    private readonly Action<string> _onError;
    /// <summary>
    /// Restricted to QR codes; TryHarder trades decoding speed for better recognition of tilted or
    /// blurry codes.
    /// </summary>
    private readonly BarcodeReaderGeneric _reader = new() { Options = { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true } };
    /// <summary>
    /// Texts already handed to the callback, kept for the window's lifetime; a text is added before
    /// import, so a failed import is not retried for the same text.
    /// </summary>
    private readonly HashSet<string> _seenCodes = [];
    /// <summary>
    /// Distinct batch indexes imported for the current batch id; a repeated index does not count
    /// twice.
    /// </summary>
    private readonly HashSet<int> _batchIndexes = [];
    private long _batchId;
    private MediaCapture? _capture;
    private MediaFrameReader? _frameReader;
    private WriteableBitmap? _preview;
    /// <summary>
    /// 1 while a frame is being decoded and shown, 0 otherwise; set and tested from capture
    /// threads.
    /// </summary>
    private int _decoding;

    public CameraWindow(Func<string, QrImportOutcome> onCode, Action<int, int> onFrame, Action<string> onError)
    {
        InitializeComponent();
        _onCode = onCode;
        _onFrame = onFrame;
        _onError = onError;
        Loaded += async (_, _) => await StartAsync();
        Closed += async (_, _) => await StopAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Flattens all source groups into (group, source) pairs and takes the first colour
            // source; with none, FirstOrDefault yields a default tuple whose Group is null.
            var source = (await MediaFrameSourceGroup.FindAllAsync())
                .SelectMany(group => group.SourceInfos.Select(info => (Group: group, Info: info)))
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source.Group == null)
            {
                Fail("Es wurde keine Kamera gefunden.");
                return;
            }
            _capture = new MediaCapture();
            // SharedReadOnly lets the camera open even while another program is using it; the CPU
            // memory preference makes frames arrive as SoftwareBitmaps, which FrameArrived reads.
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = source.Group,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            _frameReader = await _capture.CreateFrameReaderAsync(_capture.FrameSources[source.Info.Id], MediaEncodingSubtypes.Bgra8);
            _frameReader.FrameArrived += FrameArrived;
            if (await _frameReader.StartAsync() != MediaFrameReaderStartStatus.Success)
            {
                Fail("Die Kamera konnte nicht gestartet werden.");
            }
        }
        catch (Exception ex)
        {
            Fail("Die Kamera kann nicht verwendet werden: " + ex.Message);
        }
    }

    private void Fail(string message)
    {
        StatusText.Text = message;
        _onError(message);
    }

    /// <summary>
    /// Runs on a capture thread; frames that arrive while one is decoded are dropped.
    /// </summary>
    private void FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Only the thread that switches the flag from 0 to 1 proceeds; frames arriving meanwhile
        // are dropped rather than queued.
        if (Interlocked.Exchange(ref _decoding, 1) == 1)
        {
            return;
        }
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            if (frame?.VideoMediaFrame?.SoftwareBitmap is not { } captured)
            {
                return;
            }
            // Converting to BGRA gives 4 bytes per pixel, matching the buffer size and the BGRA32
            // luminance source; a 640×480 frame fills 1,228,800 bytes.
            using var bitmap = SoftwareBitmap.Convert(captured, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            var pixels = new byte[4 * width * height];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            var result = _reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
            // Invoke blocks until the UI has shown the frame, so the flag stays set and no second
            // decode overlaps the UI update.
            Dispatcher.Invoke(() => ShowFrame(pixels, width, height, result?.Text));
        }
        finally
        {
            _decoding = 0;
        }
    }

    private void ShowFrame(byte[] pixels, int width, int height, string? text)
    {
        // The bitmap is sized by the first frame, and later frames are written at their own width
        // and height into that same bitmap.
        if (_preview == null)
        {
            _preview = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            Preview.Source = _preview;
            _onFrame(width, height);
        }
        _preview.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        // Skips frames without a code, frames arriving after the window is hidden or closed, and
        // texts already seen.
        if (text == null || !IsVisible || !_seenCodes.Add(text))
        {
            return;
        }

        var outcome = _onCode(text);
        StatusText.Text = outcome.Message;
        if (!outcome.IsSuccessful)
        {
            return;
        }
        // A different batch id starts a new count.
        if (_batchId != outcome.BatchId)
        {
            _batchId = outcome.BatchId;
            _batchIndexes.Clear();
        }
        _batchIndexes.Add(outcome.BatchIndex);
        // With BatchSize 3 and indexes 0 and 1 imported, left is 1 and the window stays open; the
        // third index makes it 0 and closes it, and a batch size of 1 closes on the first success.
        var left = outcome.BatchSize - _batchIndexes.Count;
        if (left > 0)
        {
            StatusText.Text = $"{outcome.Message} Noch {left} von {outcome.BatchSize} QR-Codes scannen.";
            return;
        }
        Close();
    }

    private async Task StopAsync()
    {
        if (_frameReader != null)
        {
            // Unsubscribing first keeps frames from reaching the handler while the reader stops;
            // either field is null if StartAsync failed before creating it.
            _frameReader.FrameArrived -= FrameArrived;
            await _frameReader.StopAsync();
            _frameReader.Dispose();
        }
        _capture?.Dispose();
    }
}
