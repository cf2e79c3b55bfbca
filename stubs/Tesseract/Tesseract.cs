// Stand-in for the Tesseract .NET wrapper package (not served here): the members ArcheAgeLive calls,
// doing the real recognition through the Tesseract 5 C API and Leptonica.
using System.Runtime.InteropServices;

namespace Tesseract;

public enum EngineMode { LstmOnly = 1 }

public enum PageSegMode { SingleLine = 7, RawLine = 13 }

public sealed class TesseractException(string message) : Exception(message);

static class Native
{
    [DllImport("tesseract")] internal static extern IntPtr TessBaseAPICreate();
    [DllImport("tesseract")] internal static extern int TessBaseAPIInit2(IntPtr api, string datapath, string language, int mode);
    [DllImport("tesseract")] internal static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
    [DllImport("tesseract")] internal static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport("tesseract")] internal static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport("tesseract")] internal static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport("tesseract")] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
    [DllImport("tesseract")] internal static extern int TessBaseAPIMeanTextConf(IntPtr api);
    [DllImport("tesseract")] internal static extern void TessBaseAPIClear(IntPtr api);
    [DllImport("tesseract")] internal static extern void TessBaseAPIEnd(IntPtr api);
    [DllImport("tesseract")] internal static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport("tesseract")] internal static extern void TessDeleteText(IntPtr text);
    [DllImport("lept")] internal static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport("lept")] internal static extern void pixDestroy(ref IntPtr pix);
}

public sealed class TesseractEngine : IDisposable
{
    readonly IntPtr api = Native.TessBaseAPICreate();

    public TesseractEngine(string datapath, string language, EngineMode mode)
    {
        if (Native.TessBaseAPIInit2(api, datapath, language, (int)mode) != 0)
        {
            Dispose();
            throw new TesseractException($"Failed to initialise tesseract engine with '{language}' from '{datapath}'.");
        }
    }

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(api, name, value) != 0;

    /// <summary>
    /// Unlike the Tesseract wrapper, which throws InvalidOperationException while an earlier Page
    /// is still undisposed, this stub does not check for an open Page. Each Page it returns shares
    /// the engine's one handle, so a new call here replaces the text and confidence that an older
    /// Page reads.
    /// </summary>
    public Page Process(Pix image, PageSegMode mode)
    {
        Native.TessBaseAPISetPageSegMode(api, (int)mode);
        Native.TessBaseAPISetImage2(api, image.Handle);
        if (Native.TessBaseAPIRecognize(api, IntPtr.Zero) != 0) throw new InvalidOperationException("Recognition failed.");
        return new Page(api);
    }

    public void Dispose() { Native.TessBaseAPIEnd(api); Native.TessBaseAPIDelete(api); }
}

public sealed class Page : IDisposable
{
    readonly IntPtr api;
    internal Page(IntPtr api) => this.api = api;

    public string GetText()
    {
        var text = Native.TessBaseAPIGetUTF8Text(api);
        try { return Marshal.PtrToStringUTF8(text) ?? ""; }
        finally { Native.TessDeleteText(text); }
    }

    public float GetMeanConfidence() => Native.TessBaseAPIMeanTextConf(api) / 100f;

    public void Dispose() => Native.TessBaseAPIClear(api);
}

public sealed class Pix : IDisposable
{
    internal IntPtr Handle;
    Pix(IntPtr handle) => Handle = handle;

    public static Pix LoadFromMemory(byte[] bytes)
    {
        var handle = Native.pixReadMem(bytes, (UIntPtr)bytes.Length);
        return handle == IntPtr.Zero ? throw new IOException("Failed to load image from memory.") : new Pix(handle);
    }

    public void Dispose() { if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle); }
}
