/*
 * Renders a synthetic background-neutralization lesson. LabRasterControl turns a 48×32 array of
 * RGB samples into an opaque bitmap and draws it stretched without smoothing.
 * BackgroundReferenceView builds a reference picker, sliders and guided-step buttons that all edit
 * one static Parameters record. Each edit calls Refresh, which clears the output, metrics and
 * guide panels, runs BackgroundNeutralizationEngine.Compute on the record and rebuilds every panel
 * from the result. The updating flag stops control events from writing back while Reset pushes
 * values into the controls, and an ArgumentException from Compute is shown as text instead of
 * results.
 */
using System;using System.Collections.Generic;using System.Linq;using Avalonia.Controls;namespace Atlas.Windows;
public sealed class LabRasterControl : Avalonia.Controls.Control
{
 Avalonia.Media.Imaging.WriteableBitmap? bitmap;
 /// <summary>
 /// The old bitmap is always disposed, but a new one is built only when there are exactly 48×32
 /// samples and every channel is finite; otherwise nothing is drawn. Samples are read row-major
 /// (y*48+x). Each channel is clamped to [0,1], scaled and rounded, so 0.5 becomes 128 under
 /// Math.Round's round-half-to-even rule. Bytes are written in B, G, R, A order to match Bgra8888.
 /// Rows are copied one at a time at frame.RowBytes offsets because the locked buffer's stride can
 /// be wider than 48*4 bytes.
 /// </summary>
 public BackgroundNeutralizationEngine.RGB[] Pixels { get=>pixels; set { pixels=value; bitmap?.Dispose(); bitmap=null; if(pixels.Length==48*32 && pixels.All(p=>double.IsFinite(p.R)&&double.IsFinite(p.G)&&double.IsFinite(p.B))){ bitmap=new Avalonia.Media.Imaging.WriteableBitmap(new Avalonia.PixelSize(48,32),new Avalonia.Vector(96,96),Avalonia.Platform.PixelFormat.Bgra8888,Avalonia.Platform.AlphaFormat.Opaque); using var frame=bitmap.Lock(); var row=new byte[48*4]; for(var y=0;y<32;y++){ for(var x=0;x<48;x++){ var p=pixels[y*48+x]; int o=x*4; row[o]=B(p.B);row[o+1]=B(p.G);row[o+2]=B(p.R);row[o+3]=255;} System.Runtime.InteropServices.Marshal.Copy(row,0,System.IntPtr.Add(frame.Address,y*frame.RowBytes),row.Length);}} byte B(double v)=>(byte)System.Math.Round(255*System.Math.Clamp(v,0,1)); InvalidateVisual(); }}
 BackgroundNeutralizationEngine.RGB[] pixels=System.Array.Empty<BackgroundNeutralizationEngine.RGB>();
 /// <summary>
 /// The default height keeps the 48:32 aspect at a 220-pixel width (about 146.7). Nearest-neighbour
 /// scaling keeps each sample a sharp block.
 /// </summary>
 public LabRasterControl(){MinWidth=160;Height=220*32.0/48;Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(this,Avalonia.Media.Imaging.BitmapInterpolationMode.None);}
 public override void Render(Avalonia.Media.DrawingContext context){base.Render(context); if(bitmap is not null)context.DrawImage(bitmap,new Avalonia.Rect(0,0,48,32),new Avalonia.Rect(Bounds.Size));}
}
public sealed class BackgroundReferenceView : Avalonia.Controls.StackPanel
{
 /// <summary>
 /// Static, so every view instance shares these lesson settings and they survive the view being
 /// rebuilt until ResetSession runs. The values match the Reset button, which the lesson text
 /// describes as target 0.06 and bounds (0,1].
 /// </summary>
 static BackgroundNeutralizationEngine.Parameters session=new(BackgroundNeutralizationEngine.Reference.Sky,1,.06,0,1,0);
 public static void ResetSession()=>session=new(BackgroundNeutralizationEngine.Reference.Sky,1,.06,0,1,0);
 /// <summary>
 /// The item order must follow the Reference enum, because SelectedIndex is cast to that enum and
 /// Refresh indexes these names by the enum value.
 /// </summary>
 readonly string level; readonly StackPanel output=new(){Spacing=12},metrics=new(){Spacing=10},guide=new(){Spacing=8}; readonly ComboBox reference=new(){ItemsSource=new[]{"Empty sky","Bright object","Entire field"},MinWidth=180};
 /// <summary>
 /// Each slider is paired with its getter so Reset can copy the fresh session values back into the
 /// sliders.
 /// </summary>
 readonly List<(Slider Slider,Func<double> Get)> sliders=new();
 /// <summary>
 /// True only while Reset is writing into the controls, so their change handlers neither write
 /// session nor call Refresh.
 /// </summary>
 bool updating;
 /// <summary>
 /// Formats with five decimals in invariant culture, for example 0.06 as "0.06000".
 /// </summary>
 static string N(double n)=>n.ToString("F5",System.Globalization.CultureInfo.InvariantCulture);
 public BackgroundReferenceView(string level)
 {
  this.level=level; Spacing=12; Classes.Add("atlas-lab");
  Children.Add(AtlasLabs.Text("Choose what counts as background",17));
  Children.Add(AtlasLabs.Text("A colour cast adds different background amounts to red, green and blue. This lesson subtracts the selected reference mean from each channel and adds a common target. A bright object is not a neutral sky reference.",13));
  Children.Add(output);
  var row=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=12}; var lbl=AtlasLabs.Text("Background reference",13); lbl.VerticalAlignment=Avalonia.Layout.VerticalAlignment.Center; row.Children.Add(lbl);
  // An index of -1 (no selection) is ignored.
  reference.SelectedIndex=(int)session.Reference; reference.SelectionChanged+=(_,_)=>{if(updating||reference.SelectedIndex<0)return;session=session with{Reference=(BackgroundNeutralizationEngine.Reference)reference.SelectedIndex};Refresh();}; row.Children.Add(reference); Children.Add(row);
  Avalonia.Automation.AutomationProperties.SetAutomationId(reference,"lab.bn.reference");
  AddSlider("Invented colour-cast amount","cast",0,1.5,()=>session.Cast,v=>session=session with{Cast=v});
  // Only the advanced level gets these sliders; at other levels the target and bounds keep
  // whatever values session holds.
  if(level=="advanced"){AddSlider("Common target background","target",0,.2,()=>session.Target,v=>session=session with{Target=v});AddSlider("Reject values at or below","lower",0,1,()=>session.Lower,v=>session=session with{Lower=v});AddSlider("Accept values at or below","upper",0,1,()=>session.Upper,v=>session=session with{Upper=v});}
  else Children.Add(AtlasLabs.Text("Advanced target and rejection bounds remain active. Reset restores target 0.06 and bounds (0,1].",11));
  // Reset replaces session first, then updates the controls under the updating guard so each
  // change does not trigger its own Refresh, then refreshes once.
  Children.Add(AtlasLabs.Button("Reset lab",()=>{session=new(BackgroundNeutralizationEngine.Reference.Sky,1,.06,0,1,0);updating=true;reference.SelectedIndex=0;foreach(var (s,g) in sliders)s.Value=g();updating=false;Refresh();}));
  // The guide is attached only for beginners, but Refresh still fills it at every level.
  if(level=="beginner")Children.Add(guide);
  Children.Add(metrics);
  Children.Add(AtlasLabs.Text("PixInsight connection: select a representative background and inspect rejection bounds before applying BackgroundNeutralization. This original additive lesson models the Target background idea; native range handling and runtime behaviour are not qualified. No lesson value is a recommended setting. Neutral sky does not establish calibrated object colours.",11));
  Refresh();
 }
 void AddSlider(string title,string id,double min,double max,Func<double> get,Action<double> set)
 {
  var labels=new Grid{ColumnDefinitions=new("*,Auto"),MaxWidth=560,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left}; var text=AtlasLabs.Text(title,13); var value=AtlasLabs.Text(N(get()),12); value.HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right; labels.Children.Add(text); Grid.SetColumn(value,1); labels.Children.Add(value);
  // Steps are 1% and 10% of the range; for the 0–1.5 cast slider they are 0.015 and 0.15.
  var slider=new Slider{MaxWidth=560,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left,Minimum=min,Maximum=max,Value=get(),SmallChange=(max-min)/100,LargeChange=(max-min)/10};
  LabLayout.SliderTrack(slider,this);
  // The value label updates on every change, including during Reset. Session is written only when
  // the change came from the user.
  Avalonia.Automation.AutomationProperties.SetName(slider,title); Avalonia.Automation.AutomationProperties.SetAutomationId(slider,"lab.bn."+id); slider.PropertyChanged+=(_,e)=>{if(e.Property==Slider.ValueProperty){value.Text=N(slider.Value);if(!updating){set(slider.Value);Refresh();}}};
  // The label grid tracks the view width but never exceeds the slider's 560-pixel maximum.
  sliders.Add((slider,get)); SizeChanged+=(_,_)=>labels.Width=System.Math.Min(560.0,Bounds.Width); Children.Add(labels); Children.Add(slider);
 }
 static readonly string[] steps={"Compare the input and output. The object has real colour; background neutralization should not force every object to gray.","Choose Empty sky, then Bright object. Both selected regions can be made neutral, but the wrong reference damages the rest of the field.","Change the invented colour cast and compare the numerical sky error. That error is available only because this teaching scene has known truth.","Return to Empty sky and Reset lab. In PixInsight retain the original, check the reference and bounds, apply a reviewed trial and inspect the result."};
 /// <summary>
 /// Builds one card: a bold title, a 220-wide raster of the samples, an accessible name and
 /// optional secondary detail text.
 /// </summary>
 static Control Panel(string title,BackgroundNeutralizationEngine.RGB[] pixels,string? detail=null){var p=new StackPanel{Spacing=5,Width=220,Margin=new(0,0,12,12)};var t=AtlasLabs.Text(title,13);t.FontWeight=Avalonia.Media.FontWeight.SemiBold;p.Children.Add(t);var raster=new LabRasterControl{Pixels=pixels};Avalonia.Automation.AutomationProperties.SetName(raster,title+", synthetic lesson image");p.Children.Add(raster);if(detail!=null)p.Children.Add(AtlasPresentation.Secondary(AtlasLabs.Text(detail,10)));return p;}
 void Refresh()
 {
  // Everything below is rebuilt from scratch, so handlers attached to the old children go away
  // with them.
  output.Children.Clear();metrics.Children.Clear();guide.Children.Clear();
  // The guided step is clamped to 0–3, and the buttons are disabled at each end.
  var step=AtlasLabs.Text($"Step {session.GuidedStep+1} of 4",14);guide.Children.Add(step);guide.Children.Add(AtlasLabs.Text(steps[session.GuidedStep],13));var gr=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8};var previous=AtlasLabs.Button("Previous step",()=>{session=session with{GuidedStep=System.Math.Max(0,session.GuidedStep-1)};Refresh();});previous.IsEnabled=session.GuidedStep>0;var next=AtlasLabs.Button("Next step",()=>{session=session with{GuidedStep=System.Math.Min(3,session.GuidedStep+1)};Refresh();});next.IsEnabled=session.GuidedStep<3;gr.Children.Add(previous);gr.Children.Add(next);guide.Children.Add(gr);
  try{var r=BackgroundNeutralizationEngine.Compute(session);
   var images=new WrapPanel{Orientation=Avalonia.Layout.Orientation.Horizontal};
   images.Children.Add(Panel("Input with added colour cast",r.Original,null));
   images.Children.Add(Panel("Neutralized output",r.Raw,"Fixed display range [0,1]; numerical samples below retain overshoot."));
   var inReference=r.ReferenceIndices.ToHashSet();
   // Builds a mask the same size as the input: white where the sample index is in
   // ReferenceIndices, black elsewhere.
   images.Children.Add(Panel("Selected reference samples",r.Original.Select((_,i)=>new BackgroundNeutralizationEngine.RGB(inReference.Contains(i)?1:0,inReference.Contains(i)?1:0,inReference.Contains(i)?1:0)).ToArray(),"White marks the chosen spatial reference, before per-channel brightness rejection."));
   // The column count is the width divided by 222, clamped to 1–3, and the card size is clamped to
   // 160–300. For a width of 700 this gives 3 columns, and floor((700-36-3)/3) gives 220, so each
   // raster is 146.7 high. Sizes change only when this panel's size changes.
   images.SizeChanged+=(_,_)=>{int columns=System.Math.Max(1,System.Math.Min(3,(int)(images.Bounds.Width/(220+2))));double size=System.Math.Max(160,System.Math.Min(300,System.Math.Floor((images.Bounds.Width-12*columns-3)/columns)));foreach(var panel in images.Children.OfType<StackPanel>()){panel.Width=size;foreach(var raster in panel.Children.OfType<LabRasterControl>())raster.Height=size*32/48;}};
   output.Children.Add(images);
   // Reads the display name back from the combo box items using the enum value the engine echoed
   // in its Parameters.
   var names=reference.ItemsSource!.Cast<string>();output.Children.Add(AtlasLabs.Text($"Completed: {names.ElementAt((int)r.Parameters.Reference)}, cast {N(r.Parameters.Cast)}, target {N(r.Parameters.Target)}, bounds ({N(r.Parameters.Lower)}, {N(r.Parameters.Upper)}].",11));
   var value=AtlasLabs.Text($"Accepted R/G/B: {string.Join(" / ",r.Counts)} · Means {string.Join(" / ",r.Means.Select(N))} · Offsets {string.Join(" / ",r.Offsets.Select(N))} · Raw samples outside display: {r.ClippedSamples} · Known empty-sky error RMS: {N(r.SkyError)}",12);Avalonia.Automation.AutomationProperties.SetAutomationId(value,"lab.bn.metrics");metrics.Children.Add(value);
    // The signed-change image maps each channel difference d to 0.5+3d, so d=-0.1 shows as 0.2.
    // Differences beyond about ±0.167 saturate to black or white.
    if(level=="advanced"){metrics.Children.Add(AtlasLabs.Text("For channel c: μc=mean of reference values satisfying lower < value ≤ upper; Oc=Ic+(target−μc). A per-channel constant offset preserves within-channel differences before clipping. The selected reference can be neutralized by construction even when it is the wrong physical reference. RMS compares the upper-left 10×10 empty-sky samples against the known cast-free scene at the chosen target; it is not a measured camera-noise estimate.",13));metrics.Children.Add(Panel("Signed change · neutral gray means zero",r.Raw.Select((v,i)=>new BackgroundNeutralizationEngine.RGB(.5+3*(v.R-r.Original[i].R),.5+3*(v.G-r.Original[i].G),.5+3*(v.B-r.Original[i].B))).ToArray(),"0.5+3(output−input), display-clipped only. Native output modes, working spaces, masks and rescaling are not reproduced."));}
  }catch(System.ArgumentException ex){metrics.Children.Add(AtlasLabs.Text(ex.Message,13));}
 }
}
