using Avalonia; using Avalonia.Automation; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Media;

namespace Atlas.Windows.LegacyB;
/// <summary>One chart series. Identity is a dashed reference, Markers draws points only, Step holds each value across its cell.</summary>
public sealed record PlotLine(string Name,double[] X,double[] Y,Color Colour,bool Markers=false,bool Identity=false,bool Step=false);
public static class PlotB {
 /// <summary>
 /// Draws the lines on LegacyA's Plot canvas over a fixed range. Drawing is clipped to the plot,
 /// so values outside the range fall off the chart instead of being pinned to its edge.
 /// </summary>
 public static Control Chart(string title,PlotLine[] lines,double xMin,double xMax,double yMin,double yMax){
  LegacyA.Plot plot=new((c,size)=>{Point P(double x,double y)=>new((x-xMin)/(xMax-xMin)*size.Width,(1-(y-yMin)/(yMax-yMin))*size.Height);using var clip=c.PushClip(new Rect(size));
   foreach(PlotLine line in lines){IBrush brush=new SolidColorBrush(line.Colour);Pen pen=line.Identity?new(brush,1.5,new DashStyle([4,4],0)):new(brush,2);int n=Math.Min(line.X.Length,line.Y.Length);
    // A step cell spans the spacing of neighbouring X values, centred on each X.
    double half=n>1?(line.X[n-1]-line.X[0])/(n-1)/2:(xMax-xMin)/2;Point? previous=null;
    for(int i=0;i<n;i++){if(!double.IsFinite(line.X[i])||!double.IsFinite(line.Y[i])){previous=null;continue;}Point p=P(line.X[i],line.Y[i]);
     if(line.Markers)c.DrawEllipse(brush,null,p,3,3);
     else if(line.Step){Point a=P(line.X[i]-half,line.Y[i]),b=P(line.X[i]+half,line.Y[i]);if(previous is Point q)c.DrawLine(pen,q,a);c.DrawLine(pen,a,b);previous=b;}
     else{if(previous is Point q)c.DrawLine(pen,q,p);previous=p;}}}},180);
  AutomationProperties.SetName(plot,$"{title}: {string.Join(", ",lines.Select(x=>x.Name))}");
  WrapPanel legend=new(){Orientation=Orientation.Horizontal};
  foreach(PlotLine line in lines){StackPanel key=UI.Row(new Border{Width=14,Height=3,Background=new SolidColorBrush(line.Colour),VerticalAlignment=VerticalAlignment.Center},UI.Text(line.Name+(line.Identity?" (dashed)":line.Markers?" (points)":""),11));key.Margin=new(0,0,14,2);legend.Children.Add(key);}
  return UI.Stack(UI.Text(title,13,true),plot,legend,UI.Text($"Horizontal {xMin:G4}…{xMax:G4} · Vertical {yMin:G4}…{yMax:G4}",11));}
 /// <summary>Profiles share one 0…1 range; sample i of n sits at i/(n−1).</summary>
 public static Control Profiles(string title,params (string Name,double[] Values,Color Colour)[] profiles)
  =>Chart(title,profiles.Select(p=>new PlotLine(p.Name,Enumerable.Range(0,p.Values.Length).Select(i=>i/(double)Math.Max(1,p.Values.Length-1)).ToArray(),p.Values,p.Colour)).ToArray(),0,1,0,1);}
