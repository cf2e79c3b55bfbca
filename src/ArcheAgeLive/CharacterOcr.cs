/*
 * Reads three screen crops with Tesseract to tell whether the character panel is showing and, if
 * so, to pull out a plausible name. Read checks the heading and level crops before it trusts the
 * name crop. Text doubles each crop's size and passes it through PNG into the shared engine, which
 * is held until Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tesseract;
namespace ArcheAgeLive;
internal sealed class CharacterOcr : IDisposable
{
    private readonly TesseractEngine engine=new(Path.Combine(AppContext.BaseDirectory,"tessdata"),"eng",EngineMode.LstmOnly);

    public (bool Panel,string? Name) Read(Bitmap heading,Bitmap name,Bitmap level)
    {
        var head=Text(heading,PageSegMode.SingleLine);
        // If the heading's mean confidence is below 0.65 or the words are absent, the result is no
        // panel, and the other two crops are never read.
        if(head.Confidence<.65f||!Regex.IsMatch(head.Text,"Character\\s*Info",RegexOptions.IgnoreCase))return (false,null);
        if(!Regex.IsMatch(Text(level,PageSegMode.SingleLine).Text,"L[vV][.\\s]*\\d{1,3}"))return (false,null);
        var raw=Text(name,PageSegMode.SingleLine); var value=NameFromText(raw.Text);
        // The panel is reported even when the name is rejected: a name needs confidence 0.7 or
        // more and 2 to 32 characters, starting with a letter.
        return (true,raw.Confidence>=.7f&&Regex.IsMatch(value,"^[\\p{L}][\\p{L}\\p{N}'’_-]{1,31}$")?value:null);
    }

    internal static string NameFromText(string text)
    {
        string[] matches=Regex.Matches(text,"[\\p{L}][\\p{L}\\p{N}'’_-]{1,31}").Select(m=>m.Value).ToArray();
        // Zero or several candidates give an empty string; for example, "Aria Lv" matches twice
        // and yields "".
        return matches.Length==1?matches[0]:"";
    }

    private (string Text,float Confidence) Text(Bitmap source,PageSegMode mode)
    {
        using var larger=new Bitmap(source.Width*2,source.Height*2);
        using(var graphics=Graphics.FromImage(larger))graphics.DrawImage(source,0,0,larger.Width,larger.Height);
        using var stream=new MemoryStream();larger.Save(stream,ImageFormat.Png);
        using var pix=Pix.LoadFromMemory(stream.ToArray());using var page=engine.Process(pix,mode);
        return (page.GetText(),page.GetMeanConfidence());
    }

    public void Dispose()=>engine.Dispose();
}
