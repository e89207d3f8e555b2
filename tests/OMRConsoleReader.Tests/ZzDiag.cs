using System.Reflection;
using OpenCvSharp;
using Xunit;
using Xunit.Abstractions;
namespace OMRConsoleReader.Tests {
public class ZzDiag {
  private readonly ITestOutputHelper o; public ZzDiag(ITestOutputHelper o){this.o=o;}
  [Fact] public void Diag() {
    using var sheet = SheetDrawer.Draw("1234567", SheetDrawer.SampleAnswers());
    Cv2.ImWrite("/tmp/diag/clean.jpg", sheet);
    using var src = Cv2.ImRead("/tmp/diag/clean.jpg");
    double scale = 1400.0 / Math.Max(src.Cols, src.Rows);
    using var bgr = new Mat(); Cv2.Resize(src, bgr, new Size((int)(src.Cols*scale),(int)(src.Rows*scale)));
    using var gray = new Mat(); Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
    int w = gray.Cols, h = gray.Rows; int gl=(int)(w*0.18), gr=(int)(w*0.82), ct=(int)(h*0.06), cb=(int)(h*0.94); int step=Math.Max(1,h/480);
    var prof = new double[w];
    for (int x=gl;x<gr;x++){ double s=0; int n=0; for(int y=ct;y<cb;y+=step){s+=gray.At<byte>(y,x);n++;} prof[x]=s/n; }
    int half=Math.Max(18,w/70); var dev=new double[w];
    for(int x=gl;x<gr;x++){ var nb=new List<double>(); for(int i=x-half;i<=x+half;i++){ if(i<gl||i>=gr||Math.Abs(i-x)<=4) continue; nb.Add(prof[i]);} nb.Sort(); dev[x]=nb[nb.Count/2]-prof[x]; }
    var t = typeof(ScanQualityInspector);
    var bd = t.GetMethod("BandDarkness", BindingFlags.NonPublic|BindingFlags.Static); var yc = t.GetMethod("YContinuity", BindingFlags.NonPublic|BindingFlags.Static);
    int xi=gl; while(xi<gr){ if(dev[xi]<14){xi++;continue;} int st=xi; while(xi<gr&&dev[xi]>=14) xi++; int wd=xi-st;
      double top=(double)bd.Invoke(null,new object[]{gray,st,st+wd,(int)(h*0.07),(int)(h*0.28),w}); double mid=(double)bd.Invoke(null,new object[]{gray,st,st+wd,(int)(h*0.38),(int)(h*0.62),w}); double bot=(double)bd.Invoke(null,new object[]{gray,st,st+wd,(int)(h*0.72),(int)(h*0.93),w}); double yt=(double)yc.Invoke(null,new object[]{gray,st,st+wd,ct,cb,w});
      o.WriteLine($"x={st} ({st/scale/2:F0}ref) w={wd} top={top:F1} mid={mid:F1} bot={bot:F1} yTrim={yt:F2}"); }
  }
}}
