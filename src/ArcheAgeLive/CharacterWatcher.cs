/*
 * Polls the game window once a second on a background task, crops three fixed fractions of it and
 * hands them to the OCR reader. The reader is created on first use and disposed when the loop
 * ends. A name is raised through Recognized only after two identical reads in a row, and only when
 * it differs from the last name announced. Dispose cancels the loop and waits up to two seconds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Tesseract;
using System.Threading;
using System.Threading.Tasks;
namespace ArcheAgeLive;
internal sealed class CharacterWatcher : IDisposable
{
    private readonly CancellationTokenSource stop=new();private Task? worker;
    public event Action<string>? Recognized;public event Action<bool>? PanelChanged;
    public void Start(Func<bool> enabled,Func<Rectangle[]> excluded)=>worker=Task.Run(async()=>{
        CharacterOcr? reader=null;string? previous=null;string? accepted=null;var attempts=0;
        try{while(!stop.IsCancellationRequested){bool panel=false;
            try{
                // A disabled watcher, a background window, missing bounds or a width under 800
                // pixels all leave panel false for this pass.
                if(enabled()&&Native.GameForeground()&&Native.GameBounds() is {} b&&b.Width>=800){
                    var regions=new[]{
                        Region(.047,.146,.22,.033,b),
                        Region(.035,.188,.283,.052,b),
                        Region(.046,.246,.100,.032,b)};
                    // If any crop touches an excluded rectangle, nothing is captured or read this
                    // pass.
                    if(!regions.Any(r=>excluded().Any(e=>e.IntersectsWith(r)))){
                        using var heading=Capture(regions[0]);using var name=Capture(regions[1]);using var level=Capture(regions[2]);
                        reader??=new CharacterOcr();var result=reader.Read(heading,name,level);panel=result.Panel;
                        // Reads of A then A give counts 1 then 2, so A is announced once; a
                        // rejected name resets the count.
                        if(result.Name!=null){attempts=result.Name==previous?attempts+1:1;previous=result.Name;
                            if(attempts>=2&&accepted!=result.Name){accepted=result.Name;Recognized?.Invoke(result.Name);}
                        }else{previous=null;attempts=0;}
                    }
                }
                PanelChanged?.Invoke(panel);
            }catch(Exception ex)when(ex is Win32Exception or ArgumentException or TesseractException){previous=null;attempts=0;PanelChanged?.Invoke(false);}
            await Task.Delay(1000,stop.Token);}}
        catch(OperationCanceledException){}
        finally{reader?.Dispose();PanelChanged?.Invoke(false);}
    });
    /// <summary>
    /// With a 1000-pixel-wide window at X 0, x .047 gives left 47 and w .22 gives width 220; the
    /// casts truncate.
    /// </summary>
    private static Rectangle Region(double x,double y,double w,double h,Rectangle b)=>new(b.X+(int)(b.Width*x),b.Y+(int)(b.Height*y),(int)(b.Width*w),(int)(b.Height*h));

    private static Bitmap Capture(Rectangle r)
    {var bmp=new Bitmap(r.Width,r.Height);try{using var graphics=Graphics.FromImage(bmp);graphics.CopyFromScreen(r.Location,Point.Empty,r.Size);return bmp;}catch{bmp.Dispose();throw;}}
    public void Dispose(){stop.Cancel();try{worker?.Wait(2000);}catch{}}
}
