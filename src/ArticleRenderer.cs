/*
 * Builds Avalonia control trees from JSON article data and from Markdown text. Section renders a
 * title row with an "On this page" picker and then one panel per JSON block through Block. Block
 * adds Markdown, code, lists, tables, examples and scenarios, and each part appears only when its
 * field has content. Block panels and FAQ expanders store their id in Tag, and BringAnchor
 * searches for that Tag to expand and scroll to a target. Markdown parses with pipe tables, walks
 * the Markdig tree through AddMarkdownBlock and AddInlines, and passes only http/https link clicks
 * to the caller's openLink.
 */
using System.Text.Json.Nodes;using Avalonia.Controls;using Avalonia.Controls.Primitives;using Avalonia.Layout;using Avalonia.Media;using Avalonia.Threading;using Avalonia.Input.Platform;
using Avalonia;
using Avalonia.LogicalTree;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
namespace Atlas.Windows;
public static class ArticleRenderer{
 /// <summary>
 /// Returns "" when the node is null, the key is absent or the value is JSON null, so callers can
 /// test Length instead of checking for null.
 /// </summary>
 public static string Text(JsonNode? n,string key)=>n?[key]?.GetValue<string>()??"";
 /// <summary>
 /// Anything that is not a JsonArray, including null or an object, yields an empty sequence, and
 /// null elements inside an array are dropped.
 /// </summary>
 public static IEnumerable<JsonNode> Items(JsonNode? n)=>n is JsonArray a?a.Where(x=>x!=null).Select(x=>x!):Array.Empty<JsonNode>();
 /// <summary>
 /// Line height is picked by size band: 13 or less gives 20, up to 17 gives 24, and anything larger
 /// gives 34. For example, 15 gives 24 and 26 gives 34.
 /// </summary>
 public static SelectableTextBlock Label(string text,double size=13,bool bold=false)=>new(){Text=text,FontSize=size,LineHeight=size<=13?20:size<=17?24:34,FontWeight=bold?FontWeight.SemiBold:FontWeight.Regular,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 public static StackPanel Stack(double spacing=10)=>new(){Spacing=spacing,HorizontalAlignment=HorizontalAlignment.Stretch};
 public static Control Section(JsonObject section,Action<string> openLink){
  var body=Stack(24);body.Classes.Add("atlas-article");
  var title=Label(Text(section,"title"),26,true);title.Margin=new Thickness(0,0,16,0);title.FontFamily=new FontFamily("Georgia, serif");
  var dock=new DockPanel();var outline=new ComboBox{PlaceholderText="On this page",MaxWidth=220,FontSize=12,HorizontalAlignment=HorizontalAlignment.Right};
  // The outline entries line up index for index with blocks, and the SelectionChanged handler
  // relies on that. A block with an empty title is listed as "Explanation".
  var blocks=Items(section["blocks"]).ToArray();outline.ItemsSource=blocks.Select(b=>Text(b,"title") is {Length:>0} t?t:"Explanation").ToArray();
  // SelectedIndex becomes -1 when the selection clears, hence the bounds check. The block id found
  // here matches the Tag that Block puts on its panel.
  outline.SelectionChanged+=(_,_)=>{if(outline.SelectedIndex>=0&&outline.SelectedIndex<blocks.Length)BringAnchor(body,Text(blocks[outline.SelectedIndex],"id"));};
  // The outline is added before the title because a DockPanel lets its last child fill the
  // remaining space, so the title takes the width left of the right-docked picker.
  Avalonia.Automation.AutomationProperties.SetName(outline,"On this page");DockPanel.SetDock(outline,Dock.Right);dock.Children.Add(outline);dock.Children.Add(title);body.Children.Add(dock);
  if(Text(section,"subtitle") is {Length:>0} s)body.Children.Add(Label(s,17,true));
  // Blocks are rendered in the same order as the outline entries, so each outline entry points at
  // its own panel.
  foreach(var block in Items(section["blocks"]))body.Children.Add(Block(block,openLink));
  return body;}
 public static bool BringAnchor(Control root,string anchor){
  // The root itself is checked first, then the first logical descendant whose Tag equals the
  // anchor. Tag is an object, so Equals compares string values here.
  var target=Equals(root.Tag,anchor)?root:root.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c=>Equals(c.Tag,anchor));
  // A matching Expander is opened so its content exists before scrolling.
  if(target is null)return false;if(target is Expander e)e.IsExpanded=true;
  // Posting at Loaded priority defers the scroll until layout has run, so a just-expanded target
  // has its real size. The method returns true before the scroll happens.
  Dispatcher.UIThread.Post(()=>target.BringIntoView(),DispatcherPriority.Loaded);return true;}
 public static Control Workflow(JsonArray nodes){
  var panel=Stack(12);panel.Children.Add(Label("Follow the workflow",17,true));panel.Children.Add(Label("Select a stage to see its purpose and output.",13,false));
  int number=0;
  // Null array entries are skipped by Items, so stage numbers count only rendered stages.
  foreach(var node in Items(nodes)){number++;var content=Stack(8);
   content.Children.Add(Label(Text(node,"text"),13,false));
   if(Text(node,"output").Length>0)content.Children.Add(Label("Output: "+Text(node,"output"),13,true));
   // Only a literal true in "optional" adds the suffix. A missing value or false leaves the header
   // plain.
   panel.Children.Add(new Expander{Header=$"{number}. "+Text(node,"title")+(node["optional"]?.GetValue<bool>()==true?" · Optional / data dependent":""),Content=content,HorizontalAlignment=HorizontalAlignment.Stretch});
  }return panel;}
 /// <summary>
 /// Entries are rebuilt on every keystroke, and the entry whose id equals initialID starts
 /// expanded.
 /// </summary>
 public static Control FAQ(JsonArray entries,string? initialID=null){var root=Stack(12);var query=new TextBox{PlaceholderText="Search tips and problems"};var results=Stack(12);root.Children.Add(query);root.Children.Add(results);
  // The match runs against the whole serialized JSON of an entry, ignoring case, so keys and ids
  // match as well as visible text. An empty query matches every entry.
  void Refresh(){results.Children.Clear();foreach(var entry in Items(entries).Where(x=>x.ToJsonString().Contains(query.Text??"",StringComparison.OrdinalIgnoreCase))){
   var s=Stack(10);s.Children.Add(Label(Text(entry,"preview"),13,false));
   if(entry["tip"] is JsonObject tip){Field(s,tip,"recommendation","Recommendation");Field(s,tip,"why","Why");Field(s,tip,"when","When");FieldList(s,tip,"steps","Steps",true);FieldList(s,tip,"limitations","Limitations");}
   if(entry["problem"] is JsonObject problem){Field(s,problem,"symptom","Symptom");FieldList(s,problem,"causes","Possible causes");FieldList(s,problem,"diagnosis","Diagnose",true);FieldList(s,problem,"remedy","Correct",true);FieldList(s,problem,"verification","Verify",true);FieldList(s,problem,"considerations","Considerations");}
   // Tag makes the entry reachable through BringAnchor. Because expanders are recreated on each
   // refresh, any expansion the user made resets to the initialID rule whenever the query changes.
   results.Children.Add(new Expander{Tag=Text(entry,"id"),Header=Text(entry,"title"),Content=s,IsExpanded=Text(entry,"id")==initialID,HorizontalAlignment=HorizontalAlignment.Stretch});}
  if(results.Children.Count==0)results.Children.Add(Label("No tips or problems match this search.",13,false));}
  // The first Refresh call fills the list before any text is typed.
  query.TextChanged+=(_,_)=>Refresh();Refresh();
  return root;}
 public static Control Block(JsonNode block,Action<string> openLink){
  // Name swaps hyphens for underscores, so the id "setup-step" gives "block_setup_step". Tag keeps
  // the raw id for BringAnchor and the outline.
  var panel=Stack(12);panel.Classes.Add("atlas-article-block");panel.Name="block_"+Text(block,"id").Replace('-','_');panel.Tag=Text(block,"id");var title=Text(block,"title");if(title.Length>0)panel.Children.Add(Label(title,15,true));
  var text=Text(block,"text");if(text.Length>0)panel.Children.Add(Markdown(text,openLink));
  var code=Text(block,"code");if(code.Length>0)panel.Children.Add(Code(code));
  AddList(panel,block["steps"],true);
  var columns=Items(block["columns"]).Select(x=>x.GetValue<string>()).ToArray();var rows=Items(block["rows"]).Select(x=>Items(x).Select(y=>y.GetValue<string>()).ToArray()).ToArray();
  // A first row identical to the column list is treated as a repeated header and dropped. The
  // column names are then used only as per-cell prefixes in Table.
  if(rows.Length>0){if(columns.Length>0&&rows[0].SequenceEqual(columns))rows=rows.Skip(1).ToArray();panel.Children.Add(Table(columns,rows));}
  if(block["example"] is JsonObject ex){
   var inner=Stack(12);FieldList(inner,ex,"inputs","Inputs");FieldList(inner,ex,"assumptions","Assumptions");FieldList(inner,ex,"instructions","Walkthrough",true);Field(inner,ex,"expected","Expected result");
   // The mistakes expander is added only when the list produced at least one row.
   var checks=Stack(8);AddList(checks,ex["mistakes"]);if(checks.Children.Count>0)inner.Children.Add(new Expander{Header="Checks and common mistakes",Content=checks,HorizontalAlignment=HorizontalAlignment.Stretch});
   panel.Children.Add(new Border{Padding=new Thickness(15,0,0,0),BorderThickness=new Thickness(3,0,0,0),BorderBrush=new SolidColorBrush(Color.Parse("#596586D8")),Child=inner});
  }
  if(block["scenario"] is JsonObject sc){Field(panel,sc,"symptom","Symptom");Field(panel,sc,"cause","Cause");FieldList(panel,sc,"diagnosis","Diagnose",true);FieldList(panel,sc,"remedy","Correct",true);}
  // Only the callout and troubleshooting kinds get a rounded, padded frame. The background
  // resource key is AtlasSelectionBrush for callout and AtlasSubtleBrush for troubleshooting, and
  // every other kind returns the bare panel.
  var kind=Text(block,"kind");if(kind is "callout" or "troubleshooting"){var border=new Border{Padding=new Thickness(18),CornerRadius=new CornerRadius(8),Child=panel};AtlasPresentation.Resource(border,Border.BackgroundProperty,kind=="callout"?"AtlasSelectionBrush":"AtlasSubtleBrush");return border;}
  return panel;}
 /// <summary>
 /// Empty values are skipped so no heading appears without content.
 /// </summary>
 public static void Field(StackPanel s,JsonNode n,string key,string title){var value=Text(n,key);if(value.Length==0)return;s.Children.Add(Label(title,13,true));s.Children.Add(Label(value));}
 /// <summary>
 /// A missing or empty array adds nothing, again so no heading is left without items.
 /// </summary>
 public static void FieldList(StackPanel s,JsonNode n,string key,string title,bool numbered=false){if(!Items(n[key]).Any())return;s.Children.Add(Label(title,13,true));AddList(s,n[key],numbered);}
 /// <summary>
 /// Numbering restarts at 1 for each call. Each row is a grid with a fixed 24-pixel marker column
 /// and the item text in the remaining width.
 /// </summary>
 public static void AddList(StackPanel s,JsonNode? values,bool numbered=false){int i=0;foreach(var v in Items(values)){i++;var row=new Grid{ColumnDefinitions=new ColumnDefinitions("24,*")};var marker=Label(numbered?$"{i}.":"•");marker.Opacity=.7;var item=Label(v.GetValue<string>());Grid.SetColumn(item,1);row.Children.Add(marker);row.Children.Add(item);s.Children.Add(row);}}
 public static Control Code(string code)
 {
  var panel = Stack(8);
  var copy = new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Right };
  copy.Click += async (_, _) =>
  {
   // When the button is not attached to a top level there is no clipboard, and the click does
   // nothing.
   var clipboard = TopLevel.GetTopLevel(copy)?.Clipboard;
   if (clipboard is not null)
    try { await clipboard.SetTextAsync(code); copy.Content = "Copied"; }
    catch (Exception error) { copy.Content = "Copy failed"; ToolTip.SetTip(copy, error.Message); }
  };
  var head = new DockPanel();
  DockPanel.SetDock(copy, Dock.Right);
  head.Children.Add(copy);
  // The caption is always "Expression", whatever language a fenced block declares.
  var languageLabel = Label("Expression", 11);
  languageLabel.Opacity = 0.7;
  head.Children.Add(languageLabel);
  panel.Children.Add(head);
  panel.Children.Add(new SelectableTextBlock { Text = code, FontFamily = new FontFamily("Cascadia Mono, Menlo, monospace"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 });
  return new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.Parse("#14888888")), Child = panel };
 }
 public static Control Table(string[] columns,string[][] rows)
 {
  var panel = Stack(0);
  foreach (var row in rows)
  {
   var cells = Stack(8);
   for (int column = 0; column < row.Length; column++)
    cells.Children.Add(Label((column > 0 && column < columns.Length ? columns[column] + ": " : "") + row[column], column == 0 ? 14 : 13, column == 0));
   panel.Children.Add(new Border { Padding = new Thickness(0, 12), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = new SolidColorBrush(Color.Parse("#40888888")), Child = cells });
  }
  return panel;
 }
 public static Control Markdown(string text,Action<string> openLink){
  // Removes an HTML comment that begins "Evidence associations", along with the whitespace around
  // it. The m flag anchors ^ at line starts, s lets "." span lines, and the lazy match stops at
  // the first "-->".
  text=System.Text.RegularExpressions.Regex.Replace(text,@"(?ms)^\s*<!-- Evidence associations.*?-->\s*","");
  var document=Markdig.Markdown.Parse(text,new MarkdownPipelineBuilder().UsePipeTables().Build());
  var panel=Stack(10);
  foreach(var block in document)AddMarkdownBlock(panel,block,openLink);
  return panel;
 }
 private static Control MarkdownTable(string[] headers,string[][] rows,Action<string> openLink)
 {
  // Single grid keeps the header and body widths owned by one track definition.
  // It scrolls horizontally, so resizing never collapses it into a narrow column.
  int columns=Math.Max(headers.Length,rows.Select(r=>r.Length).DefaultIfEmpty(0).Max());
  // The column count is the larger of the header length and the longest row, so a two-cell header
  // with three-cell rows gives three Auto columns.
  var grid=new Grid{ColumnDefinitions=new ColumnDefinitions(string.Join(",",Enumerable.Repeat("Auto",columns)))};
  // The header becomes row 0 and every body row follows it.
  var allRows=new[]{headers}.Concat(rows).ToArray();grid.RowDefinitions=new RowDefinitions(string.Join(",",Enumerable.Repeat("Auto",allRows.Length)));
  for(int r=0;r<allRows.Length;r++)
   for(int c=0;c<columns;c++){
    // Short rows are padded with empty cells so every grid slot has a bordered cell.
    var cell=Label(c<allRows[r].Length?allRows[r][c]:"",13,r==0);
    cell.MinWidth=110;cell.MaxWidth=330;
    // The header gets the darkest tint, odd body rows a faint stripe and even rows a transparent
    // background.
    var border=new Border{Padding=new Thickness(11,9),BorderThickness=new Thickness(0,0,0,1),BorderBrush=new SolidColorBrush(Color.Parse("#40888888")),Background=new SolidColorBrush(Color.Parse(r==0?"#18888888":r%2==1?"#08888888":"#00888888")),Child=cell};
    Grid.SetRow(border,r);Grid.SetColumn(border,c);
    grid.Children.Add(border);
   }
  // Vertical scrolling is disabled so the wheel and the height stay with the surrounding page.
  return new ScrollViewer{Content=grid,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
 }
 private static void AddMarkdownBlock(StackPanel root,Block block,Action<string> openLink){
  switch(block)
  {
   // FencedCodeBlock must come before CodeBlock, and both before LeafBlock, because they derive
   // from one another and the first matching case wins.
   case FencedCodeBlock fence:root.Children.Add(Code(fence.Lines.ToString()));break;
   case CodeBlock code:root.Children.Add(Code(code.Lines.ToString()));break;
   case Table table:
    // Each cell's leaf blocks are flattened to plain text and joined with newlines, so inline
    // formatting and links inside tables are lost.
    string[][] tableRows=table.OfType<TableRow>().Select(r=>r.OfType<TableCell>().Select(c=>string.Join("\n",c.OfType<LeafBlock>().Select(l=>l.Inline!=null?Plain(l.Inline):l.Lines.ToString()))).ToArray()).ToArray();
    // The first parsed row is the header. A table with no rows gets an empty header.
    root.Children.Add(MarkdownTable(tableRows.FirstOrDefault()??Array.Empty<string>(),tableRows.Skip(1).ToArray(),openLink));
    break;
   case ListBlock list:
    // OrderedStart is parsed so a list written from 3 numbers 3, 4, 5. Bullet lists fall back to 1
    // but never show numbers.
    int number=int.TryParse(list.OrderedStart,out var start)?start:1;
    foreach(ListItemBlock item in list.OfType<ListItemBlock>()){
     var row=new Grid{ColumnDefinitions=new ColumnDefinitions("24,*")};
     row.Children.Add(Label(list.IsOrdered?$"{number++}.":"•"));
     // Each item's children are rendered recursively, so nested lists and paragraphs indent under
     // the marker.
     var body=Stack(6);foreach(var child in item)AddMarkdownBlock(body,child,openLink);Grid.SetColumn(body,1);row.Children.Add(body);root.Children.Add(row);
    }break;
   case QuoteBlock quote:
    var quoted=Stack(10);foreach(var child in quote)AddMarkdownBlock(quoted,child,openLink);root.Children.Add(new Border{Padding=new Thickness(12,6),BorderThickness=new Thickness(3,0,0,0),BorderBrush=Brushes.SlateGray,Child=quoted});break;
   case ThematicBreakBlock:root.Children.Add(new Border{Height=1,Background=Brushes.Gray});break;
   case LeafBlock leaf:
    // Heading size is 25 minus twice the level, but never below 14: level 1 is 23, level 3 is 19
    // and level 6 is 14.
    var text=new SelectableTextBlock{Text="",FontSize=block is HeadingBlock h?Math.Max(14,25-h.Level*2):13,FontWeight=block is HeadingBlock?Avalonia.Media.FontWeight.SemiBold:Avalonia.Media.FontWeight.Regular,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
    // Leaf blocks without an inline tree show their raw source lines.
    if(leaf.Inline is {})AddInlines(text.Inlines,leaf.Inline,openLink);else text.Text=leaf.Lines.ToString();
    root.Children.Add(text);break;
   // Any other container is flattened into the current panel rather than wrapped.
   case ContainerBlock container:foreach(var child in container)AddMarkdownBlock(root,child,openLink);break;
  }
 }
 private static void AddInlines(Avalonia.Controls.Documents.InlineCollection target,ContainerInline source,Action<string> openLink){
  foreach(var child in source)
   switch(child)
   {
    case LiteralInline literal:target.Add(new Avalonia.Controls.Documents.Run(literal.Content.ToString()));break;
    case CodeInline code:target.Add(new Avalonia.Controls.Documents.Run(code.Content){FontFamily=new FontFamily("Cascadia Mono, Menlo, monospace")});break;
    case LineBreakInline:target.Add(new Avalonia.Controls.Documents.Run("\n"));break;
    case LinkInline link:
     var text=Plain(link);
     // Only absolute http or https links that are not images become clickable buttons that call
     // openLink. Everything else is echoed as Markdown-like text, for example "[docs](page.md)",
     // with "!" in front of images.
     if(!link.IsImage&&Uri.TryCreate(link.Url,UriKind.Absolute,out var uri)&&uri.Scheme is "https" or "http")
     {
      var button=new Button{Content=text,Padding=new Thickness(0),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Brushes.DodgerBlue,FontSize=13};
      button.Click+=(_,_)=>openLink(link.Url!);target.Add(new Avalonia.Controls.Documents.InlineUIContainer{Child=button});
     }
     else target.Add(new Avalonia.Controls.Documents.Run((link.IsImage?"!":"")+"["+text+"]("+link.Url+")"));
     break;
    case EmphasisInline emphasis:
     // Two or more delimiters (** or __) give bold and one gives italic. The children are rendered
     // into the span, so formatting can nest.
     var span=new Avalonia.Controls.Documents.Span();if(emphasis.DelimiterCount>=2)span.FontWeight=FontWeight.Bold;else span.FontStyle=FontStyle.Italic;AddInlines(span.Inlines,emphasis,openLink);target.Add(span);break;
    // Raw HTML is shown as literal text rather than interpreted.
    case HtmlInline raw:target.Add(new Avalonia.Controls.Documents.Run(raw.Tag));break;
    case ContainerInline nested:AddInlines(target,nested,openLink);break;
    default:target.Add(new Avalonia.Controls.Documents.Run(child.ToString()??""));break;
   }
 }
 /// <summary>
 /// Concatenates the text of an inline tree, recursing into containers, so emphasis and nested
 /// inlines keep their words but lose their styling.
 /// </summary>
 private static string Plain(ContainerInline node)=>string.Concat(node.Select(x=>x switch{LiteralInline l=>l.Content.ToString(),CodeInline c=>c.Content,ContainerInline c=>Plain(c),_=>x.ToString()??""}));
}
