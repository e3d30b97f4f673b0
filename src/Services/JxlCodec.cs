/*
 * Packs JPEG and PNG archive members into JPEG XL losslessly and unpacks them again, calling
 * libjxl and its thread-runner library through P/Invoke and running the cjxl tool for PNG input.
 * JPEG packing runs Encode and then Reconstruct on the result, and keeps the pack only when it is
 * smaller and rebuilds the same bytes. PNG packing runs cjxl in a scratch folder, then decodes the
 * result with Decode and compares its pixels in SamePixels. Each native path creates its own
 * encoder or decoder and thread runner and destroys them in a finally block, so no native handle
 * is shared between calls. The only shared state is the lazily loaded availability flag, the
 * runner function pointer and the attempt counter, which is updated with Interlocked.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Corkboard.Services;

/// <summary>
/// Lossless JPEG XL packing for archive members. A JPEG is transcoded through libjxl, which
/// stores the frame's own coefficients and rebuilds the original bytes on demand; the pack is
/// kept only if that rebuild is byte-for-byte identical. A PNG is converted through
/// <c>cjxl</c> and kept only if the decoded pixels match the source; it is written back as PNG
/// on unpacking.
/// </summary>
internal static class JxlCodec
{
  /// <summary>
  /// Native library names used by DllImport and by NativeLibrary.TryLoad. The runner library is
  /// reached both ways, so the second name has to resolve the same file in each.
  /// </summary>
  private const string Jxl = "jxl";
  private const string Threads = "jxl_threads";

  // Counts pack attempts; read through Packings.
  private static int _packings;

  /// <summary>
  /// libjxl status and option codes that return values are compared against. EncNeedMoreOutput
  /// makes Encode grow its output buffer, and DecJpegNeedMoreOutput makes Reconstruct grow its JPEG
  /// buffer.
  /// </summary>
  private const int EncSuccess = 0, EncNeedMoreOutput = 2, FrameSettingEffort = 0;
  private const int DecSuccess = 0, DecJpegNeedMoreOutput = 6;

  // The event set reconstruction needs; JPEG_RECONSTRUCTION is not implied by FULL_IMAGE.
  private const int DecFullImage = 0x1000, DecJpegReconstruction = 0x2000;
  /// <summary>
  /// Sizes of the stack buffers Decode hands the decoder to fill with basic info and colour
  /// encoding. The decoder writes through the pointer without a length, so each buffer must be at
  /// least as large as the native struct.
  /// </summary>
  private const int BasicInfoSize = 512, ColorEncodingSize = 256;

  /// <summary>
  /// Decoder events and the status that asks for a pixel buffer, all handled in Decode's loop.
  /// </summary>
  private const int DecBasicInfo = 0x40, DecColorEncoding = 0x100, DecNeedImageOutBuffer = 5;

  /// <summary>
  /// Values written into PixelFormat and the colour target. Decode asks for 8- or 16-bit unsigned
  /// samples: little-endian when comparing with WPF, and big-endian, the byte order PNG stores
  /// 16-bit samples in, when unpacking.
  /// </summary>
  private const int TypeUint8 = 2, TypeUint16 = 3, EndianLittle = 1, EndianBig = 2, TargetData = 1;

  // JxlColorEncoding values that together mean sRGB: D65 white point, sRGB primaries and transfer.
  private const int WhitePointD65 = 1, PrimariesSrgb = 1, TransferSrgb = 13;

  /// <summary>
  /// Used only as a probe in _available: a non-zero version means the library loaded and the symbol
  /// resolved.
  /// </summary>
  [DllImport(Jxl)] private static extern uint JxlDecoderVersion();

  [DllImport(Jxl)] private static extern IntPtr JxlEncoderCreate(IntPtr memoryManager);
  [DllImport(Jxl)] private static extern void JxlEncoderDestroy(IntPtr encoder);
  [DllImport(Jxl)] private static extern int JxlEncoderSetParallelRunner(IntPtr encoder,
    IntPtr runner, IntPtr runnerOpaque);
  [DllImport(Jxl)] private static extern int JxlEncoderUseContainer(IntPtr encoder, int useContainer);
  [DllImport(Jxl)] private static extern int JxlEncoderStoreJPEGMetadata(IntPtr encoder, int storeJpegMetadata);
  [DllImport(Jxl)] private static extern IntPtr JxlEncoderFrameSettingsCreate(IntPtr encoder, IntPtr source);
  [DllImport(Jxl)] private static extern int JxlEncoderFrameSettingsSetOption(IntPtr settings, int option, long value);
  [DllImport(Jxl)] private static extern unsafe int JxlEncoderAddJPEGFrame(IntPtr settings, byte* buffer, nuint size);
  [DllImport(Jxl)] private static extern void JxlEncoderCloseInput(IntPtr encoder);
  /// <summary>
  /// Advances nextOut and shrinks availOut by the bytes written, which is how Encode learns how
  /// much output it has.
  /// </summary>
  [DllImport(Jxl)] private static extern unsafe int JxlEncoderProcessOutput(
    IntPtr encoder, ref byte* nextOut, ref nuint availOut);

  [DllImport(Jxl)] private static extern IntPtr JxlDecoderCreate(IntPtr memoryManager);
  [DllImport(Jxl)] private static extern void JxlDecoderDestroy(IntPtr decoder);
  [DllImport(Jxl)] private static extern int JxlDecoderSetParallelRunner(IntPtr decoder,
    IntPtr runner, IntPtr runnerOpaque);
  [DllImport(Jxl)] private static extern int JxlDecoderSubscribeEvents(IntPtr decoder, int events);
  [DllImport(Jxl)] private static extern unsafe int JxlDecoderSetInput(IntPtr decoder, byte* data, nuint size);
  [DllImport(Jxl)] private static extern void JxlDecoderCloseInput(IntPtr decoder);
  [DllImport(Jxl)] private static extern int JxlDecoderProcessInput(IntPtr decoder);
  [DllImport(Jxl)] private static extern unsafe int JxlDecoderSetJPEGBuffer(IntPtr decoder, byte* data, nuint size);
  /// <summary>
  /// Returns how many bytes of the current JPEG buffer were left unwritten; Reconstruct uses this
  /// both to grow the buffer and to trim the result.
  /// </summary>
  [DllImport(Jxl)] private static extern nuint JxlDecoderReleaseJPEGBuffer(IntPtr decoder);

  /// <summary>
  /// Creates the worker pool that each encode or decode hands to libjxl together with the exported
  /// runner function.
  /// </summary>
  [DllImport(Threads)] private static extern IntPtr JxlThreadParallelRunnerCreate(IntPtr memoryManager, nuint workers);
  [DllImport(Threads)] private static extern void JxlThreadParallelRunnerDestroy(IntPtr runner);

  [DllImport(Jxl)]
  private static extern unsafe int JxlDecoderGetBasicInfo(IntPtr decoder, byte* info);
  [DllImport(Jxl)]
  private static extern unsafe int JxlDecoderGetColorAsEncodedProfile(IntPtr decoder, int target, byte* encoding);
  [DllImport(Jxl)]
  private static extern int JxlDecoderGetICCProfileSize(IntPtr decoder, int target, out nuint size);
  [DllImport(Jxl)]
  private static extern unsafe int JxlDecoderGetColorAsICCProfile(IntPtr decoder, int target, byte* profile, nuint size);
  [DllImport(Jxl)]
  private static extern int JxlDecoderImageOutBufferSize(IntPtr decoder, ref PixelFormat format, out nuint size);
  [DllImport(Jxl)]
  private static extern int JxlDecoderSetImageOutBuffer(IntPtr decoder, ref PixelFormat format, IntPtr buffer, nuint size);

  /// <summary>A missing library, a missing symbol and a bad image format are all reported as
  /// absence rather than as a crash: P/Invoke resolution throws before the call is made.</summary>
  private static readonly Lazy<bool> _available = new(() =>
  {
    try
    {
      // Evaluating RunnerFunction here makes a missing runner library or export count as
      // unavailable too. The Lazy computes the result once per process, so a failure is remembered
      // as well.
      return JxlDecoderVersion() > 0 && RunnerFunction != IntPtr.Zero;
    }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
    {
      AppLog.Note(Jxl, $"libjxl not available: {ex.Message}");
      return false;
    }
  });

  /// <summary>
  /// Address of the runner function passed to each SetParallelRunner call, or zero when the library
  /// or export cannot be found. The loaded library is not freed anywhere here, so the pointer stays
  /// usable.
  /// </summary>
  private static readonly Lazy<IntPtr> _runnerFunction = new(() =>
  {
    // The thread runner ships as its own library; its runner function is looked up by name.
    if (!NativeLibrary.TryLoad(Threads, typeof(JxlCodec).Assembly, null, out IntPtr library))
      return IntPtr.Zero;
    return NativeLibrary.TryGetExport(library, "JxlThreadParallelRunner", out IntPtr function)
        ? function : IntPtr.Zero;
  });

  internal static bool Available => _available.Value;
  private static IntPtr RunnerFunction => _runnerFunction.Value;

  /// <summary>JPEG to JXL container, lossless, null when this build cannot or when the result
  /// is not smaller or does not rebuild the original bytes identically.</summary>
  internal static byte[] PackJpeg(byte[] jpeg, int effort = 7, int threads = 0)
  {
    // Input that does not start with the JPEG start-of-image marker FF D8 is rejected before an
    // attempt is counted; an empty or two-byte array returns null here.
    if (!Available || jpeg.Length < 3 || jpeg[0] != 0xff || jpeg[1] != 0xd8)
      return null;

    // Counted before encoding, so attempts later dropped for size or a failed round trip are
    // included.
    Interlocked.Increment(ref _packings);
    byte[] packed;
    // Any exception from encoding is logged and turned into null, so callers see either a pack or
    // null.
    try { packed = Encode(jpeg, effort, WorkersFor(threads)); }
    catch (Exception ex) { AppLog.Note(Jxl, $"JPEG not transcoded: {ex.Message}"); return null; }

    // Equal size is rejected too, so a pack must save at least one byte.
    if (packed == null || packed.Length >= jpeg.Length)
      return null;

    // A JPEG that does not round-trip byte for byte is not packed.
    byte[] back = UnpackJpeg(packed);
    // UnpackJpeg runs the full Reconstruct path on the new container, so a pack is returned only
    // if decoding it now reproduces every input byte.
    return back != null && back.AsSpan().SequenceEqual(jpeg) ? packed : null;
  }

  /// <summary>The original JPEG, or null.</summary>
  internal static byte[] UnpackJpeg(byte[] packed)
  {
    if (!Available)
      return null;
    // Reconstruct returns null rather than throwing for a container without JPEG reconstruction
    // data, such as one made by PackPng.
    try { return Reconstruct(packed); }
    catch (Exception ex) { AppLog.Note(Jxl, $"JPEG not rebuilt: {ex.Message}"); return null; }
  }

  /// <summary>
  /// Builds one JXL container from a JPEG: set runner, container and metadata storage, add the
  /// frame, close input, then drain output. Any non-zero setup status returns null, and the finally
  /// block destroys whichever of the two handles was created.
  /// </summary>
  private static unsafe byte[] Encode(byte[] jpeg, int effort, nuint workers)
  {
    IntPtr encoder = JxlEncoderCreate(IntPtr.Zero);
    IntPtr runner = JxlThreadParallelRunnerCreate(IntPtr.Zero, workers);
    try
    {
      if (encoder == IntPtr.Zero || runner == IntPtr.Zero)
        return null;
      if (JxlEncoderSetParallelRunner(encoder, RunnerFunction, runner) != 0)
        return null;

      // Container on and JPEG metadata stored, so the original file can be rebuilt.
      if (JxlEncoderUseContainer(encoder, 1) != 0 || JxlEncoderStoreJPEGMetadata(encoder, 1) != 0)
        return null;

      IntPtr settings = JxlEncoderFrameSettingsCreate(encoder, IntPtr.Zero);
      if (settings == IntPtr.Zero || JxlEncoderFrameSettingsSetOption(settings, FrameSettingEffort, effort) != 0)
        return null;

      // The JPEG is pinned only for the add call. CloseInput then marks that no more frames
      // follow, which the encoder needs before output processing can finish.
      fixed (byte* input = jpeg)
        if (JxlEncoderAddJPEGFrame(settings, input, (nuint)jpeg.Length) != 0)
          return null;
      JxlEncoderCloseInput(encoder);

      // Output is produced incrementally; the buffer grows until the encoder stops asking.
      var output = new byte[Math.Max(0x1000, jpeg.Length / 2)];
      // Example: a 100,000-byte JPEG starts with a 50,000-byte buffer, never under 4,096; if the
      // encoder needs more room, it doubles to 100,000 and writing continues after the bytes
      // already written.
      int written = 0;
      while (true)
      {
        int status;
        // The pin is taken inside the loop so the base address is recomputed after each resize,
        // because Array.Resize moves the data to a new array; for the same reason written is kept
        // as an offset.
        fixed (byte* buffer = output)
        {
          byte* next = buffer + written;
          nuint available = (nuint)(output.Length - written);
          status = JxlEncoderProcessOutput(encoder, ref next, ref available);
          written = (int)(next - buffer);
        }
        if (status == EncSuccess)
          break;
        if (status != EncNeedMoreOutput)
          return null;
        // Array.Resize copies the bytes already written into the larger array.
        Array.Resize(ref output, output.Length * 2);
      }
      // Trimmed to the written length, so the caller's size comparison and the stored stream are
      // exact.
      Array.Resize(ref output, written);
      return output;
    }
    finally
    {
      if (encoder != IntPtr.Zero)
        JxlEncoderDestroy(encoder);
      if (runner != IntPtr.Zero)
        JxlThreadParallelRunnerDestroy(runner);
    }
  }

  /// <summary>
  /// Rebuilds the original JPEG bytes from a container. It hands the decoder an output buffer when
  /// reconstruction data is seen, grows that buffer on demand and trims it to the bytes written. It
  /// returns null when the stream has no reconstruction data or any step fails.
  /// </summary>
  private static unsafe byte[] Reconstruct(byte[] packed)
  {
    IntPtr decoder = JxlDecoderCreate(IntPtr.Zero);
    IntPtr runner = JxlThreadParallelRunnerCreate(IntPtr.Zero, Workers);
    // Starts at twice the packed size, at least 4,096 bytes. A GCHandle is used instead of fixed
    // because the decoder keeps the buffer's address across several ProcessInput calls.
    var output = new byte[Math.Max(0x1000, packed.Length * 2)];
    var pinned = GCHandle.Alloc(output, GCHandleType.Pinned);
    // Set once a JPEG buffer has been handed over; without one there is nothing to release or
    // trim, and the method returns null.
    bool stagedJpeg = false;
    try
    {
      if (decoder == IntPtr.Zero || runner == IntPtr.Zero)
        return null;
      if (JxlDecoderSetParallelRunner(decoder, RunnerFunction, runner) != 0)
        return null;
      if (JxlDecoderSubscribeEvents(decoder, DecFullImage | DecJpegReconstruction) != 0)
        return null;

      fixed (byte* input = packed)
      {
        if (JxlDecoderSetInput(decoder, input, (nuint)packed.Length) != 0)
          return null;
        // Input is closed up front since the whole container is in memory, so a need-more-input
        // status falls through to the failure return.
        JxlDecoderCloseInput(decoder);

        while (true)
        {
          int status = JxlDecoderProcessInput(decoder);
          if (status == DecSuccess)
            break;
          if (status == DecJpegNeedMoreOutput)
          {
            // The release call returns the unwritten tail, so remaining is the count already
            // written. Example: a full 60,000-byte buffer gives 0 unwritten and 60,000 written;
            // the buffer doubles to 120,000 and the decoder resumes at offset 60,000 with 60,000
            // bytes free.
            int used = (int)JxlDecoderReleaseJPEGBuffer(decoder);
            int remaining = output.Length - used;
            // The decoder has already let go of the old buffer, so its pin can be freed; the
            // resize then copies the written prefix into the new array, which is pinned before
            // use.
            pinned.Free();
            Array.Resize(ref output, output.Length * 2);
            pinned = GCHandle.Alloc(output, GCHandleType.Pinned);
            byte* next = (byte*)pinned.AddrOfPinnedObject() + remaining;
            if (JxlDecoderSetJPEGBuffer(decoder, next, (nuint)(output.Length - remaining)) != 0)
              return null;
            continue;
          }
          // Subscribed only alongside reconstruction; there is nothing to do for it.
          if (status == DecFullImage)
            continue;
          if (status != DecJpegReconstruction)
            return null;
          stagedJpeg = true;
          // The first buffer spans the whole current array.
          if (JxlDecoderSetJPEGBuffer(decoder, (byte*)pinned.AddrOfPinnedObject(), (nuint)output.Length) != 0)
            return null;
        }
      }

      if (!stagedJpeg)
        return null;
      // Example: a 120,000-byte buffer with 15,000 bytes left unwritten yields a 105,000-byte
      // JPEG.
      int unused = (int)JxlDecoderReleaseJPEGBuffer(decoder);
      Array.Resize(ref output, output.Length - unused);
      return output;
    }
    finally
    {
      // Also freed here, because an early return can leave the latest pin allocated.
      if (pinned.IsAllocated)
        pinned.Free();
      if (decoder != IntPtr.Zero)
        JxlDecoderDestroy(decoder);
      if (runner != IntPtr.Zero)
        JxlThreadParallelRunnerDestroy(runner);
    }
  }

  /// <summary>How many images went through a pack attempt in this process.</summary>
  internal static int Packings => Volatile.Read(ref _packings);

  private static nuint Workers => WorkersFor(0);
  /// <summary>
  /// A positive request is used as given; otherwise the processor count is clamped to 1..8, so a
  /// 16-core machine gets 8 workers and a single-core one gets 1.
  /// </summary>
  private static nuint WorkersFor(int threads) =>
      (nuint)(threads > 0 ? threads : Math.Clamp(Environment.ProcessorCount, 1, 8));

  /// <summary>PNG to JXL through <c>cjxl</c>, lossless. Null when this build cannot, when the
  /// result is not smaller, or when its decoded pixels differ from the PNG's.</summary>
  internal static byte[] PackPng(byte[] png, int effort = 7, int threads = 0, bool background = false,
    CancellationToken cancel = default)
  {
    // libjxl is needed for the pixel check as well as cjxl for the conversion. The first two bytes
    // of the PNG signature are the only format check.
    if (!Available || !File.Exists(Encoder) || png.Length < 8 || png[0] != 0x89 || png[1] != 0x50)
      return null;

    Interlocked.Increment(ref _packings);
    string temp = MediaTempFiles.Directory;
    // A fresh folder per call keeps concurrent packs from clashing on file names. The finally
    // block removes it whatever the outcome and ignores a failed delete.
    string work = Path.Combine(temp, $"jxl-{Guid.NewGuid():N}");
    try
    {
      Directory.CreateDirectory(work);
      string input = Path.Combine(work, "in.png"), output = Path.Combine(work, "out.jxl");
      File.WriteAllBytes(input, png);

      var start = new ProcessStartInfo(Encoder)
      {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        RedirectStandardError = true, WorkingDirectory = work,
      };
      // -d 0 asks cjxl for distance zero, its lossless mode. ArgumentList passes each path as one
      // argument, so paths with spaces need no quoting.
      foreach (string argument in new[] { input, output, "-d", "0", "-e",
        effort.ToString(CultureInfo.InvariantCulture), "--quiet" })
        start.ArgumentList.Add(argument);
      if (threads > 0)
        start.ArgumentList.Add("--num_threads=" + threads.ToString(CultureInfo.InvariantCulture));

      using var process = Process.Start(start);
      if (process is null)
        return null;
      // Setting the priority can throw if the process has already exited; that is ignored, since
      // the wait below still applies.
      if (background)
      {
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch (InvalidOperationException) { }
      }
      // Both redirected streams are read asynchronously from the start, so cjxl cannot stall on a
      // full pipe while this method waits. Standard output is drained but not used.
      var error = process.StandardError.ReadToEndAsync();
      var standardOutput = process.StandardOutput.ReadToEndAsync();
      // Polls every 200 ms so that cancellation or the two-minute limit can end the run; a killed
      // run's partial output goes away with the folder.
      var deadline = DateTime.UtcNow.AddMinutes(2);
      while (!process.WaitForExit(200))
      {
        if (cancel.IsCancellationRequested || DateTime.UtcNow > deadline)
        {
          try { process.Kill(); } catch (InvalidOperationException) { }
          return null;
        }
      }
      if (process.ExitCode != 0)
      {
        // Waits for the error stream to be read to the end, then logs its text.
        AppLog.Note(Jxl, $"cjxl refused a PNG: {error.Result.Trim()}");
        return null;
      }

      byte[] packed = File.ReadAllBytes(output);
      if (packed.Length >= png.Length)
        return null;
      // Same order as the JPEG path: the costlier pixel comparison runs only when the result is
      // smaller.
      return SamePixels(png, packed) ? packed : null;
    }
    catch (Exception ex)
    {
      // Any exception, including from file writes, WPF decoding or the checked buffer-size cast in
      // Decode, is logged and becomes null.
      AppLog.Note(Jxl, $"PNG not packed: {ex.Message}");
      return null;
    }
    finally
    {
      try { Directory.Delete(work, recursive: true); } catch { }
    }
  }

  /// <summary>A packed PNG decoded and written back as PNG, with its colour profile, or null.</summary>
  internal static byte[] UnpackPng(byte[] packed)
  {
    if (!Available)
      return null;
    try
    {
      // Decoded at the image's own bit depth and channel count, big-endian, with sRGB flag or ICC
      // profile; these are passed on to PngWriter.
      DecodedImage image = Decode(packed, forComparison: false);
      return image == null
        ? null
        : PngWriter.Write(image.Width, image.Height, image.Channels, image.Sixteen,
          image.Pixels, image.Icc, image.Srgb);
    }
    catch (Exception ex) { AppLog.Note(Jxl, $"PNG not rebuilt: {ex.Message}"); return null; }
  }

  /// <summary>Decodes a packed image and returns the size of its pixel buffer, 0 on failure.</summary>
  internal static int DecodeOnlyForProbe(byte[] packed)
  {
    // Returns the pixel byte count. Example: a 100×50 image with colour and alpha at 8 bits gives
    // 100 × 50 × 4 = 20,000.
    return Decode(packed, forComparison: false)?.Pixels.Length ?? 0;
  }

  /// <summary>Compares the PNG's pixels as WPF decodes them with the packed image's pixels.
  /// Formats without a direct match are converted to BGRA first; BGR orders are compared
  /// swapped against the decoder's RGB output.</summary>
  private static bool SamePixels(byte[] png, byte[] packed)
  {
    // IgnoreColorProfile and PreservePixelFormat keep WPF from colour-managing the samples or
    // converting their format, so the stored values are compared.
    var decoder = BitmapDecoder.Create(new MemoryStream(png),
      BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
      BitmapCacheOption.OnLoad);
    BitmapFrame frame = decoder.Frames[0];
    System.Windows.Media.PixelFormat source = frame.Format;
    // Only these three WPF formats are compared at 16 bits; every other format is compared as
    // 8-bit samples.
    bool sixteen = source == PixelFormats.Gray16 || source == PixelFormats.Rgb48 || source == PixelFormats.Rgba64;
    System.Windows.Media.PixelFormat target;
    bool swap;
    int channels;
    // Formats already in the decoder's channel order are compared directly. Bgr24 is copied as it
    // is and swapped during the comparison. Any other format, such as a palette or 32-bit format,
    // is converted to Bgra32 and compared swapped as four channels.
    if (source == PixelFormats.Gray8) { target = source; swap = false; channels = 1; }
    else if (source == PixelFormats.Gray16) { target = source; swap = false; channels = 1; }
    else if (source == PixelFormats.Bgr24) { target = source; swap = true; channels = 3; }
    else if (source == PixelFormats.Rgb24) { target = source; swap = false; channels = 3; }
    else if (source == PixelFormats.Rgb48) { target = source; swap = false; channels = 3; }
    else if (source == PixelFormats.Rgba64) { target = source; swap = false; channels = 4; }
    else { target = PixelFormats.Bgra32; swap = true; channels = 4; }

    // Decode is given the bit depth and channel count of the WPF buffer, so both buffers share one
    // layout.
    DecodedImage decoded = Decode(packed, forComparison: true,
      sixteenForComparison: sixteen, channelsForComparison: channels);
    if (decoded == null || decoded.Width != frame.PixelWidth || decoded.Height != frame.PixelHeight)
      return false;

    BitmapSource oriented = target == source ? frame
      : new FormatConvertedBitmap(frame, target, null, 0);
    // Rows are tightly packed on both sides. Example: an Rgb48 image 10 pixels wide has a stride
    // of 10 × 3 × 2 = 60 bytes.
    int stride = decoded.Width * channels * (sixteen ? 2 : 1);
    // The size is computed as a long, so stride times height cannot overflow int before the
    // allocation.
    var theirs = new byte[stride * (long)decoded.Height];
    oriented.CopyPixels(theirs, stride, 0);

    // Without a swap, the buffers must match byte for byte, including their lengths.
    if (!swap)
      return theirs.AsSpan().SequenceEqual(decoded.Pixels);
    // Steps one pixel at a time, matching blue against the decoder's third byte and red against
    // its first, and alpha only when there are four channels. Both swapped formats are 8-bit, so
    // one byte per channel holds.
    for (int i = 0; i < theirs.Length; i += channels)
    {
      if (theirs[i] != decoded.Pixels[i + 2] || theirs[i + 1] != decoded.Pixels[i + 1]
          || theirs[i + 2] != decoded.Pixels[i] || (channels == 4 && theirs[i + 3] != decoded.Pixels[i + 3]))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Decodes a container to one pixel buffer by handling the decoder's events in order. Basic info
  /// fixes the size and output format, colour encoding records sRGB or an ICC profile, and the
  /// buffer request allocates and pins the pixel array. forComparison replaces depth, channels and
  /// byte order with the caller's values and skips colour information.
  /// </summary>
  private static unsafe DecodedImage Decode(byte[] packed, bool forComparison,
    bool sixteenForComparison = false, int channelsForComparison = 4)
  {
    IntPtr decoder = JxlDecoderCreate(IntPtr.Zero);
    IntPtr runner = JxlThreadParallelRunnerCreate(IntPtr.Zero, Workers);
    try
    {
      if (decoder == IntPtr.Zero || runner == IntPtr.Zero)
        return null;
      if (JxlDecoderSetParallelRunner(decoder, RunnerFunction, runner) != 0)
        return null;
      if (JxlDecoderSubscribeEvents(decoder, DecBasicInfo | DecColorEncoding | DecFullImage) != 0)
        return null;

      int width = 0, height = 0, channels = 0;
      bool sixteen = false, srgb = false;
      byte[] pixels = null, icc = null;
      GCHandle pinned = default;
      PixelFormat format = default;

      try
      {
        fixed (byte* input = packed)
        {
          if (JxlDecoderSetInput(decoder, input, (nuint)packed.Length) != 0)
            return null;
          JxlDecoderCloseInput(decoder);

          // Basic info and colour encoding are written into stack buffers and read back at fixed
          // byte offsets.
          byte* info = stackalloc byte[BasicInfoSize];
          byte* encoding = stackalloc byte[ColorEncodingSize];
          int status;
          while (true)
          {
            status = JxlDecoderProcessInput(decoder);
            if (status == DecBasicInfo)
            {
              if (JxlDecoderGetBasicInfo(decoder, info) != 0)
                return null;
              width = (int)*(uint*)(info + 4);
              height = (int)*(uint*)(info + 8);
              uint bits = *(uint*)(info + 12);
              bool floating = *(int*)(info + 44) != 0;
              int colorChannels = (int)*(uint*)(info + 52);
              bool hasAlpha = *(uint*)(info + 60) != 0;
              // Floating-point samples and empty dimensions are refused, so only 8- or 16-bit
              // integer output is ever requested.
              if (floating || width <= 0 || height <= 0)
                return null;
              // Outside a comparison, anything over 8 bits decodes as 16-bit and alpha adds one
              // channel; a 12-bit RGB image with alpha becomes 4 channels of 16 bits.
              sixteen = forComparison ? sixteenForComparison : bits > 8;
              channels = forComparison ? channelsForComparison : colorChannels + (hasAlpha ? 1 : 0);
              format = new PixelFormat
              {
                Channels = (uint)channels,
                DataType = sixteen ? TypeUint16 : TypeUint8,
                Endianness = forComparison ? EndianLittle : EndianBig,
              };
            }
            else if (status == DecColorEncoding)
            {
              // A plain sRGB encoding is recorded as such; anything else is carried as an ICC
              // profile when the decoder can provide one.
              if (forComparison)
                continue;
              if (JxlDecoderGetColorAsEncodedProfile(decoder, TargetData, encoding) == 0)
              {
                int whitePoint = *(int*)(encoding + 4), primaries = *(int*)(encoding + 24),
                    transfer = *(int*)(encoding + 80);
                srgb = whitePoint == WhitePointD65 && primaries == PrimariesSrgb
                    && transfer == TransferSrgb;
              }
              // Once sRGB is recorded, no profile is fetched, so icc stays null and the flag alone
              // carries the colour space.
              if (srgb)
                continue;
              if (JxlDecoderGetICCProfileSize(decoder, TargetData, out nuint profileSize) != 0)
                continue;
              // A zero-size profile leaves icc null.
              if (profileSize <= nuint.Zero)
                continue;
              icc = new byte[(int)profileSize];
              // A failed fetch drops the profile but decoding continues.
              fixed (byte* profile = icc)
                if (JxlDecoderGetColorAsICCProfile(decoder, TargetData, profile, profileSize) != 0)
                  icc = null;
            }
            else if (status == DecNeedImageOutBuffer)
            {
              if (JxlDecoderImageOutBufferSize(decoder, ref format, out nuint size) != 0)
                return null;
              // The checked cast throws for a size beyond int range rather than allocating a
              // truncated array. The pin outlives this branch because the decoder fills the buffer
              // during later ProcessInput calls.
              pixels = GC.AllocateUninitializedArray<byte>(checked((int)size));
              pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
              if (JxlDecoderSetImageOutBuffer(decoder, ref format, pinned.AddrOfPinnedObject(), size) != 0)
                return null;
            }
            else if (status != DecFullImage)
              break;
          }
          // The loop ends on success, on an error, or on need-more-input, which with input closed
          // means a truncated stream; only success is accepted.
          if (status != DecSuccess)
            return null;
        }
      }
      finally
      {
        // Unpinned only after the decoder has finished writing or has failed.
        if (pinned.IsAllocated)
          pinned.Free();
      }

      // Null when the decoder finished without ever asking for a pixel buffer.
      return pixels == null ? null : new DecodedImage(width, height, channels, sixteen, pixels, icc, srgb);
    }
    finally
    {
      if (decoder != IntPtr.Zero)
        JxlDecoderDestroy(decoder);
      if (runner != IntPtr.Zero)
        JxlThreadParallelRunnerDestroy(runner);
    }
  }

  /// <summary>The cjxl tool beside the executable.</summary>
  private static string Encoder => Path.Combine(AppContext.BaseDirectory, "cjxl.exe");

  /// <summary>One decoded pixel buffer with its colour information.</summary>
  private sealed record DecodedImage(int Width, int Height, int Channels, bool Sixteen,
    byte[] Pixels, byte[] Icc, bool Srgb);

  /// <summary>Must match <c>JxlPixelFormat</c> field order exactly — it is passed by pointer.</summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct PixelFormat
  {
    /// <summary>
    /// Set by Decode from the image's basic info or from the comparison overrides.
    /// </summary>
    public uint Channels;
    public int DataType;
    public int Endianness;
    /// <summary>
    /// Align keeps its default of zero, so the decoder adds no row padding; the stride computed in
    /// SamePixels relies on that.
    /// </summary>
    public nuint Align;
  }
}
