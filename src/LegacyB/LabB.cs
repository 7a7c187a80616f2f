/*
 * Builds lab page controls: raster previews, a gallery of 300-wide panels, and labelled slider,
 * check box and combo box inputs that call a setter and then a refresh callback. Three custom
 * controls draw their plots directly in Render, and inputs appear in the caller's StackPanel in
 * call order.
 */
using Avalonia; using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media; using System.Text;

namespace Atlas.Windows.LegacyB;
public static class LabBUI {
 /// <summary>
 /// Pixel channels are copied across one by one, and high-quality interpolation is set unless
 /// nearest is requested.
 /// </summary>
 public static Control Raster(string title,Pixel[] values,int w=128,int h=84,bool nearest=false)
  {NewerRasterView view=new(new NewerRaster(title,w,h,values.Select(p=>new NewerRGB(p.R,p.G,p.B)).ToArray()),300){HorizontalAlignment=HorizontalAlignment.Left};if(!nearest)RenderOptions.SetBitmapInterpolationMode(view,Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);return UI.Stack(UI.Text(title,12,true),view);}
 public static Control Grey(string title,double[] values,int w,int h)
  =>Raster(title,values.Select(MathB.Grey).ToArray(),w,h);
 public static Control Gallery(params Control[] panels){WrapPanel p=new(){Orientation=Orientation.Horizontal};foreach(Control c in panels){c.Width=300;c.Margin=new(0,0,12,10);p.Children.Add(c);}return p;}
 public static void Slider(StackPanel controls,string title,double value,double min,double max,Action<double> set,Action refresh,bool integer=false){
  // Integer sliders snap to whole steps, while other sliders get 1000 ticks across the range, e.g.
  // 0..2 gives 0.002.
  TextBlock label=UI.Text($"{title}  {value:G5}",12); Slider slider=new(){Minimum=min,Maximum=max,Value=value,TickFrequency=integer?1:(max-min)/1000,IsSnapToTickEnabled=integer};
  LabLayout.SliderTrack(slider,controls); AutomationProperties.SetName(slider,title);
  // Rounding keeps integer values whole, and the setter runs before refresh so that refresh sees
  // the new value.
  slider.ValueChanged+=(_, _)=>{double v=integer?Math.Round(slider.Value,MidpointRounding.AwayFromZero):slider.Value;set(v);label.Text=$"{title}  {v:G5}";refresh();};
  StackPanel stack=UI.Stack(label,slider);stack.MaxWidth=560;stack.HorizontalAlignment=HorizontalAlignment.Left;controls.Children.Add(stack);}
 public static void Check(StackPanel controls,string title,bool value,Action<bool> set,Action refresh){CheckBox box=new(){Content=title,IsChecked=value,FontSize=13};box.IsCheckedChanged+=(_, _)=>{set(box.IsChecked==true);refresh();};controls.Children.Add(box);}
 /// <summary>
 /// An index of -1 means the selection was cleared, so it is skipped rather than passed on.
 /// </summary>
 public static void Choice(StackPanel controls,string title,string[] options,int selected,Action<int> set,Action refresh){ComboBox combo=new(){ItemsSource=options,SelectedIndex=selected,MinWidth=220,HorizontalAlignment=HorizontalAlignment.Left};AutomationProperties.SetName(combo,title);combo.SelectionChanged+=(_, _)=>{if(combo.SelectedIndex>=0){set(combo.SelectedIndex);refresh();}};controls.Children.Add(UI.Stack(UI.Text(title),combo));}
 public static void Readout(StackPanel output,string value)=>output.Children.Add(ArticleRenderer.Label(value));}
public sealed class SamplingPlotB:Control {
 readonly (double X,double? Deposited,double Weight)[] bins;
 /// <summary>
 /// The accessible name counts the bins that have no deposited value.
 /// </summary>
 public SamplingPlotB((double,double?,double)[] values){bins=values;Height=220;MinWidth=250;AutomationProperties.SetName(this,$"Known truth and deposited profile, with {bins.Count(x=>x.Deposited is null)} uncovered bins");}
 /// <summary>
 /// The dashed truth curve uses 321 points for x from 0 to 16 in steps of 0.05, so x=16 reaches the
 /// right edge and a truth of 1 reaches the top.
 /// </summary>
 public override void Render(DrawingContext c){base.Render(c);double w=Bounds.Width,h=Bounds.Height;c.FillRectangle(new SolidColorBrush(Color.FromArgb(14,128,128,128)),new Rect(Bounds.Size));Point? previous=null;for(int i=0;i<=320;i++){double x=i/20.0;Point p=new(x/16*w,h*(1-SamplingModel.Truth(x)));if(previous is not null)c.DrawLine(new Pen(Brushes.Gray,2,new DashStyle([4,4],0)),previous.Value,p);previous=p;}
  // Covered bins draw a blue bar of height v times the control height, and uncovered bins get a
  // fixed 20-pixel orange marker.
  double step=w/bins.Length;for(int i=0;i<bins.Length;i++){if(bins[i].Deposited is double v)c.FillRectangle(new SolidColorBrush(Color.FromArgb(153,30,144,255)),new Rect(i*step,h*(1-v),Math.Max(1,step-1),h*v));else c.FillRectangle(Brushes.Orange,new Rect(i*step,h-20,Math.Max(1,step-1),20));}}}
public sealed class KernelPlotB:Control {readonly double[] weights;public KernelPlotB(double[] values){weights=values;Height=90;AutomationProperties.SetName(this,$"Original normalized positive Gaussian kernel, {values.Length} coefficients");}
 /// <summary>
 /// Bars are centred on slot 12 of 25, so a 5-weight kernel starts at slot 10.
 /// </summary>
 public override void Render(DrawingContext c){base.Render(c);double step=Bounds.Width/25;for(int i=0;i<weights.Length;i++)c.FillRectangle(Brushes.DodgerBlue,new Rect((i-weights.Length/2+12)*step,(1-weights[i])*Bounds.Height,Math.Max(1,step-2),weights[i]*Bounds.Height));}}
public sealed class HistogramPlotB:Control {readonly double[] before,after;public HistogramPlotB(double[] a,double[] b){before=a;after=b;Height=150;AutomationProperties.SetName(this,"Prepared histogram grey, stretched histogram blue. Log count scale.");}
 /// <summary>
 /// Both series share one scale set by the larger maximum, with a floor of 1 so all-zero counts
 /// never divide by zero.
 /// </summary>
 public override void Render(DrawingContext c){base.Render(c);double max=Math.Max(1,Math.Max(before.Max(),after.Max()));double step=Bounds.Width/before.Length;for(int i=0;i<before.Length;i++){double b=before[i]/max*Bounds.Height,a=after[i]/max*Bounds.Height;c.FillRectangle(new SolidColorBrush(Color.FromArgb(100,128,128,128)),new Rect(i*step,Bounds.Height-b,Math.Max(1,step-1),b));c.FillRectangle(new SolidColorBrush(Color.FromArgb(150,30,144,255)),new Rect(i*step,Bounds.Height-a,Math.Max(1,step-1),a));}}}
