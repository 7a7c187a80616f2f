/*
 * Simulates a colour sensor on a synthetic 48×36 scene. The scene is sampled through one Bayer
 * pattern and rebuilt under a decoding pattern that may differ, using either averaging or
 * nearest-neighbour interpolation. Channel gives each site's filter colour, Contributors picks the
 * weighted samples behind one output channel, and Reconstruct sums them. Compute runs this path
 * and reports images, error metrics, a zoomed viewport and an explanation of the selected pixel.
 */
namespace Atlas.Windows;
// pattern: RGGB, BGGR, GRBG, GBRG; channel: 0 R, 1 G, 2 B.
// Clamped native Bayer demosaicing over one exactly integrated sensor aperture per pixel.
public static class DebayerEngine { public record Contribution(int X,int Y,double Weight); public static int Channel(int pattern,int x,int y){int key=((y%2)+2)%2*2+((x%2)+2)%2;return pattern switch{0=>key==0?0:key is 1 or 2?1:2,1=>key==0?2:key is 1 or 2?1:0,2=>key==1?0:key is 0 or 3?1:2,_=>key==1?2:key is 0 or 3?1:0};}
 /// <summary>
 /// If the decoded filter at the pixel already matches the channel, the pixel is returned with
 /// weight 1. Otherwise matching sites in the grid-clipped 3×3 window are used. With w and h at
 /// least 2, that window holds a full 2×2 tile, so every channel finds at least one site. Example
 /// in RGGB: R at an interior B site averages four diagonals at 0.25 each. Nearest mode breaks
 /// distance ties by smaller Y, then smaller X.
 /// </summary>
 public static Contribution[] Contributors(int channel,int x,int y,int w,int h,int pattern,bool nearest){if(x<0||x>=w||y<0||y>=h)throw new ArgumentException("The selected pixel must be inside the lesson grid.");if(Channel(pattern,x,y)==channel)return new[]{new Contribution(x,y,1)};var points=new List<(int X,int Y)>();for(int yy=Math.Max(0,y-1);yy<=Math.Min(h-1,y+1);yy++)for(int xx=Math.Max(0,x-1);xx<=Math.Min(w-1,x+1);xx++)if(Channel(pattern,xx,yy)==channel)points.Add((xx,yy));if(nearest){var p=points.OrderBy(a=>(a.X-x)*(a.X-x)+(a.Y-y)*(a.Y-y)).ThenBy(a=>a.Y).ThenBy(a=>a.X).First();return new[]{new Contribution(p.X,p.Y,1)};}return points.Select(a=>new Contribution(a.X,a.Y,1.0/points.Count)).ToArray();}
 /// <summary>
 /// Rejects sides outside 2..96, a length other than w*h, or a sample outside [0,1]. Labels follow
 /// the decoding pattern, which may differ from the pattern that produced the samples.
 /// </summary>
 public static NewerRGB[] Reconstruct(double[] a,int w,int h,int pattern,bool nearest){if(w<2||h<2||w>96||h>96||a.Length!=w*h||a.Any(x=>!double.IsFinite(x)||x<0||x>1))throw new ArgumentException("The grid needs exactly one finite sample from 0 to 1 at every location.");return Enumerable.Range(0,w*h).Select(i=>{var p=new{x=i%w,y=i/w};double Sum(int c)=>Contributors(c,p.x,p.y,w,h,pattern,nearest).Sum(q=>a[q.Y*w+q.X]*q.Weight);return new NewerRGB(Sum(0),Sum(1),Sum(2));}).ToArray();}
 /// <summary>
 /// u and v run from 0 to 1 across the grid. Scene 1 is a gradient, scene 2 alternates red and blue
 /// columns, and any other value gives a glow with three spots; only that last case passes through
 /// NM.Unit.
 /// </summary>
 public static NewerRGB[] Scene(int scene,int w,int h)=>Enumerable.Range(0,w*h).Select(i=>
 {int x=i%w,y=i/w;double u=x/(double)(w-1),vv=y/(double)(h-1);
  if(scene==1)return new NewerRGB(.08+.5*u,.12+.30*vv,.15+.2*u+.2*vv);
  if(scene==2)return new NewerRGB(x%2==0?.8:.1,.2+.15*vv,x%2==0?.1:.8);
  double gl=Math.Exp(-Math.Pow((u-.57)/.20,2)-Math.Pow((vv-.51)/.17,2));
  var rgb=new NewerRGB(.025+.30*gl,.025+.13*gl,.045+.22*gl);
  foreach(var (cx,cy,c) in new[]{(.23,.26,new NewerRGB(.85,.65,.40)),(.76,.28,new NewerRGB(.40,.65,.90)),(.63,.62,new NewerRGB(.75,.75,.70))}) {double s=Math.Exp(-((u-cx)*(u-cx)+(vv-cy)*(vv-cy))/.001);rgb=new(rgb.R+s*c.R,rgb.G+s*c.G,rgb.B+s*c.B);} 
  if(vv>.8&&u>.1&&u<.9)rgb=x%2==0?new(.65,.1,.08):new(.08,.1,.65);return rgb.Map(NM.Unit);}).ToArray();
 /// <summary>
 /// Each pixel of the mosaic keeps only the channel the sensor pattern places there. Both methods
 /// are reconstructed for the metrics, and method 0 picks bilinear for display.
 /// </summary>
 public static LabResult Compute(LabParameters p){int sensor=p.I("sensorPattern",0),decode=p.I("decodingPattern",0),method=p.I("method",0),sx=p.I("selectedX",24),sy=p.I("selectedY",18),ch=p.I("inspectedChannel",1);var original=Scene(p.I("scene",0),48,36);var mosaic=original.Select((v,i)=>v[Channel(sensor,i%48,i/48)]).ToArray();var bil=Reconstruct(mosaic,48,36,decode,false);var nn=Reconstruct(mosaic,48,36,decode,true);var reconstruction=method==0?bil:nn;
 var samples=mosaic.Select((v,i)=>{int c=Channel(sensor,i%48,i/48);return p.B("showFilters",true)?new NewerRGB(c==0?v:0,c==1?v:0,c==2?v:0):new NewerRGB(v,v,v);}).ToArray();var error=original.Select((v,i)=>new NewerRGB(4*Math.Abs(v.R-reconstruction[i].R),4*Math.Abs(v.G-reconstruction[i].G),4*Math.Abs(v.B-reconstruction[i].B))).ToArray();
 // The zoom index clamps to 0..2 for factors 1, 2 and 4. The viewport is 48/z by 36/z, centred on
 // the selection and kept inside the image. Example: z=2 and sx=24 give vw=24 and vx=12.
 var selected=p.I("display",2)switch{0=>original,1=>samples,3=>error,_=>reconstruction};int[] zooms={1,2,4};int z=zooms[Math.Clamp(p.I("zoom",2),0,2)];int vw=Math.Max(2,48/z),vh=Math.Max(2,36/z);int vx=Math.Clamp(sx-vw/2,0,48-vw),vy=Math.Clamp(sy-vh/2,0,36-vh);var view=Enumerable.Range(0,vw*vh).Select(i=>selected[(vy+i/vw)*48+vx+i%vw]).ToArray();
 var r=new LabResult();r.Images.Add(new("Original scene",48,36,original));r.Images.Add(new("CFA samples",48,36,samples));r.Images.Add(new("Reconstructed",48,36,reconstruction));r.Images.Add(new("Pixel grid · click to choose a site",vw,vh,view,$"Viewport origin ({vx},{vy}); square selects ({sx},{sy})."));r.Images.Add(new("Selected full-field display",48,36,selected));
 foreach(var (name,values) in new[]{("Bilinear",bil),("Nearest",nn)}){var e=Enumerable.Range(0,1728).SelectMany(i=>Enumerable.Range(0,3).Select(c=>values[i][c]-original[i][c])).ToArray();r.Metric(name+" RGB RMS",NM.RMS(e)).Metric(name+" maximum absolute error",e.Max(Math.Abs)).Metric(name+" interior RMS",NM.RMS(Enumerable.Range(0,1728).Where(i=>i%48>0&&i%48<47&&i/48>0&&i/48<35).SelectMany(i=>Enumerable.Range(0,3).Select(c=>values[i][c]-original[i][c]))));for(int c=0;c<3;c++)r.Metric(name+" "+"RGB"[c]+" RMS",NM.RMS(Enumerable.Range(0,1728).Select(i=>values[i][c]-original[i][c])));}
 // Throws for a selection outside the grid.
 var contributors=Contributors(ch,sx,sy,48,36,decode,method==1);int selectedIndex=sy*48+sx;
 r.Feedback=$"Pixel ({sx}, {sy}) · top-left origin (0, 0)\nActual filter: {"RGB"[Channel(sensor,sx,sy)]}; decoder label: {"RGB"[Channel(decode,sx,sy)]}; measured value: {mosaic[selectedIndex]:G7}.\n"+(sensor==decode?"Sensor and decoding patterns match.":"Sensor and decoding patterns differ: the same measurements receive incorrect colour labels.");
 for(int c=0;c<3;c++)r.Feedback+=$"\n{"RGB"[c]} · {(c==Channel(decode,sx,sy)?"kept":"estimated")} · original {original[selectedIndex][c]:G7}; reconstructed {reconstruction[selectedIndex][c]:G7}; signed error {reconstruction[selectedIndex][c]-original[selectedIndex][c]:G7}";
 foreach(var c in contributors)r.Feedback+=$"\n({c.X}, {c.Y}) · actual filter {"RGB"[Channel(sensor,c.X,c.Y)]} · {mosaic[c.Y*48+c.X]:G7} × {c.Weight:G7}";
 r.Arrays["mosaic"]=mosaic;r.Arrays["viewport"]=new[]{(double)vx,vy,vw,vh};r.Arrays["contributors"]=contributors.SelectMany(c=>new[]{(double)c.X,c.Y,c.Weight}).ToArray();for(int c=0;c<3;c++)r.Arrays["reconstructed"+c]=reconstruction.Select(v=>v[c]).ToArray();return r;}
}
