/*
 * Opens a read-only SQLite catalogue inside a payload directory, first checking the directory
 * against a SHA-256 manifest and then checking the database's contract version, integrity and
 * search-index coverage. Once that succeeds, it answers browse, search, lookup, detail and
 * taxonomy queries over process and script entities. The constructor must finish before any query
 * runs, because it loads per-entity provenance and several JSON side files that later calls read
 * from memory. All SQL goes through Rows, which binds ? marks to numbered parameters and returns
 * each row as a column-to-string dictionary. A fixed set of excluded ids is filtered out of
 * results, relationships, taxonomy counts and problem tool lists.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Atlas.Windows;
public sealed class CatalogueStore:IDisposable
{
 /// <summary>
 /// Maps an entity id to its parsed provenance_json and is filled once in the constructor; if an
 /// entity_id repeats, the last row read wins.
 /// </summary>
 readonly SqliteConnection db; readonly Dictionary<string,JsonObject> provenance=new();
 /// <summary>
 /// Shared select list for Browse; categories and stages come back as JSON array text sorted by
 /// value, and an entity with no facets yields "[]", which Summary parses.
 /// </summary>
 const string Columns="e.id,e.name,e.entity_type,e.origin,e.description,e.review_status,e.verification_status,d.level,e.record_json,(SELECT json_group_array(value) FROM (SELECT value FROM facets WHERE entity_id=e.id AND facet='category' ORDER BY value)) categories,(SELECT json_group_array(value) FROM (SELECT value FROM facets WHERE entity_id=e.id AND facet='stage' ORDER BY value)) stages";
 public string PayloadDirectory{get;} public JsonObject Interfaces{get;} public JsonObject HeldGuides{get;} public JsonObject PublicReferences{get;} public JsonObject Priorities{get;}
 public CatalogueStore(string payloadDirectory)
 { PayloadDirectory=Path.GetFullPath(payloadDirectory); ValidatePayload(PayloadDirectory);
  // The database is always the file knowledge.sqlite inside the already-validated directory,
  // opened read-only and without pooling.
  var builder=new SqliteConnectionStringBuilder{DataSource=Path.Combine(PayloadDirectory,"knowledge.sqlite"),Mode=SqliteOpenMode.ReadOnly,Pooling=false}; db=new SqliteConnection(builder.ToString()); db.Open();
  try { if(Rows("PRAGMA user_version")[0].Values.First()!="2"||Rows("SELECT value FROM metadata WHERE key='app_contract_version'").FirstOrDefault()?.GetValueOrDefault("value")!="2")throw new InvalidDataException("Unsupported catalogue contract.");
   if(Rows("PRAGMA integrity_check")[0].Values.First()!="ok"||Rows("PRAGMA foreign_key_check").Count!=0)throw new InvalidDataException("Catalogue integrity check failed.");
   // The result is discarded; the query only makes a broken full-text index fail here rather than
   // on the first search.
   Rows("SELECT id FROM search_index WHERE search_index MATCH ? LIMIT 1","\"Atlas catalogue preflight\"");
   var counts=Rows("SELECT (SELECT count(*) FROM entities) e,(SELECT count(*) FROM documentation) d,(SELECT count(*) FROM search_index) s")[0];
   // Counts are compared as the strings Rows returns, so every entity must be matched by equal
   // numbers of documentation and search rows.
   if(counts["e"]!=counts["d"]||counts["e"]!=counts["s"])throw new InvalidDataException("Incomplete catalogue/search coverage.");
   foreach(var r in Rows("SELECT entity_id,provenance_json FROM tool_provenance"))provenance[r["entity_id"]]=J.Object(r["provenance_json"]);
   Interfaces=ReadJson("interface-catalogue.json");HeldGuides=ReadJson("held-guides.json");Priorities=ReadJson("priorities.json");
   // Only the first file matching the pattern is read, and GetFiles does not fix an order; with no
   // match PublicReferences is an empty object.
   var f=Directory.GetFiles(PayloadDirectory,"*reference*json").FirstOrDefault();PublicReferences=f==null?new JsonObject():J.Object(File.ReadAllText(f));}
  catch{db.Dispose();throw;} }
 /// <summary>
 /// The manifest's "files" object maps relative paths to hex hashes and must be non-empty. Each
 /// entry must resolve inside the directory, exist, not be a link, and hash-match ignoring case.
 /// The full file tree, minus the manifest itself, must then equal the manifest keys exactly, so
 /// extra files also throw.
 /// </summary>
 public static void ValidatePayload(string directory)
 { var expected=J.Object(File.ReadAllText(Path.Combine(directory,"PublicPayloadComplete.json")))["files"] as JsonObject; if(expected==null||expected.Count==0)throw new InvalidDataException("Incomplete public payload.");
  // The root ends with a separator, so a sibling such as "payload2" cannot pass a prefix test
  // against "payload", and an entry like "../x" resolves outside and throws.
  var root=Path.GetFullPath(directory)+Path.DirectorySeparatorChar; foreach(var item in expected){var path=Path.GetFullPath(Path.Combine(root,item.Key)); if(!path.StartsWith(root,StringComparison.Ordinal)||!File.Exists(path)||new FileInfo(path).LinkTarget!=null)throw new InvalidDataException("Unsafe or missing public payload file."); using var stream=File.OpenRead(path); if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(item.Value?.ToString(),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Public payload hash mismatch: "+item.Key);}
  // Relative paths use forward slashes to match manifest keys; the comparison is ordinal, so a
  // difference in case counts as a mismatch.
  var actual=Directory.GetFiles(directory,"*",SearchOption.AllDirectories).Select(x=>Path.GetRelativePath(directory,x).Replace('\\','/')).Where(x=>x!="PublicPayloadComplete.json").ToHashSet(StringComparer.Ordinal); if(!actual.SetEquals(expected.Select(x=>x.Key)))throw new InvalidDataException("Unselected files in public payload.");
 }
 JsonObject ReadJson(string name)=>J.Object(File.ReadAllText(Path.Combine(PayloadDirectory,name)));
 /// <summary>
 /// Returns null when no guide has a matching process_id, whereas HeldGuide matches on id.
 /// </summary>
 public JsonObject InterfaceGuide(string id)=>J.Array(Interfaces,"guides").OfType<JsonObject>().FirstOrDefault(x=>J.Text(x,"process_id","")==id);
 public JsonObject HeldGuide(string id)=>J.Array(HeldGuides,"guides").OfType<JsonObject>().FirstOrDefault(x=>J.Text(x,"id","")==id);
 public JsonObject Provenance(string id)=>provenance.GetValueOrDefault(id)??new JsonObject();
 /// <summary>
 /// After NFC normalisation, keeps runs of letters and digits: "Star-Net 2" gives Star, Net, 2, and
 /// a punctuation-only query gives an empty array.
 /// </summary>
 public static string[] SearchTerms(string query)=>System.Text.RegularExpressions.Regex.Matches(query.Normalize(NormalizationForm.FormC),"[\\p{L}\\p{N}]+").Select(x=>x.Value).ToArray();
 public static readonly HashSet<string> ExcludedIDs=new(StringComparer.Ordinal){"script-dnalinearfit","script-emissionlineintegration-mopv8","script-nbrgbcombination-mopv8","script-game-mopv8","script-psfimage-mopv8","script-batchframeacquisition","script-generalisedhyperbolicstretch","script-hertzsprungrussell","script-2dplot-mopv8","script-aberrationinspectorported","script-astroimagedetail-mopv8","script-delinear-mopv8","script-drawsignature-mopv8","script-previewaggregator-mopv8","script-skill-mopv8","script-snrmax-mopv8","script-dbxtract-mopv8"};
 /// <summary>
 /// Writes the excluded ids as quoted literals into a NOT IN clause; Browse and Taxonomy both
 /// append it.
 /// </summary>
 static string Visible(string column)=>column+" NOT IN ("+string.Join(",",ExcludedIDs.Select(x=>"'"+x+"'"))+")";
 public List<ToolSummary> Browse(CatalogueFilter filter=null,string query="",string sort="relevance")
 { filter??=new CatalogueFilter(null,null,null,null,null,null,null,null); if(filter.Level is<0or>3)throw new ArgumentException("Documentation level must be 0–3."); var args=new List<string>();
  var trimmed=query.Trim();var normalized=string.Join(" ",SearchTerms(trimmed)); string sql;
  if(trimmed.Length==0)sql="SELECT "+Columns+" FROM entities e JOIN documentation d ON d.entity_id=e.id WHERE e.entity_type IN ('process','script')";
  else{ if(normalized.Length==0)return []; var match=string.Join(" AND ",SearchTerms(trimmed).Select(x=>"\""+x+"\"*"));
   // match_reason records how the query hit. Exact name and exact alias matches get fixed scores
   // of -1000 and -900, and every other match takes the weighted bm25 value, where lower sorts
   // first in ascending order.
   sql="SELECT "+Columns+",snippet(search_index,-1,'[',']','…',24) excerpt,\nCASE WHEN lower(e.name)=lower(?) THEN 'exact_name'\n WHEN EXISTS(SELECT 1 FROM json_each(e.record_json,'$.aliases') WHERE lower(value)=lower(?)) THEN 'exact_alias'\n WHEN substr(lower(e.name),1,length(?))=lower(?) THEN 'name_prefix'\n WHEN EXISTS(SELECT 1 FROM json_each(e.record_json,'$.aliases') WHERE substr(lower(value),1,length(?))=lower(?)) THEN 'alias_prefix'\n WHEN search_index.rowid IN (SELECT rowid FROM search_index WHERE search_index MATCH ?) THEN 'name_token_prefix' ELSE 'full_text' END match_reason,\nCASE WHEN lower(e.name)=lower(?) THEN -1000.0\n WHEN EXISTS(SELECT 1 FROM json_each(e.record_json,'$.aliases') WHERE lower(value)=lower(?)) THEN -900.0\n ELSE bm25(search_index,0,12,10,5,3,1,3,2,5,4) END score\nFROM search_index JOIN entities e ON e.id=search_index.id JOIN documentation d ON d.entity_id=e.id\nWHERE search_index MATCH ? AND e.entity_type IN ('process','script')";
   // The order must follow the ? marks: six for the four match_reason tests, then the name-only
   // MATCH, two for the score tests, then the WHERE MATCH. The exact tests take the trimmed query
   // as typed. For "Star-Net 2", normalized is "Star Net 2" and match is "Star"* AND "Net"* AND "2"*.
   args.AddRange([trimmed,trimmed,..Enumerable.Repeat(normalized,4)]); args.AddRange(["name : ("+match+")",trimmed,trimmed,match]); }
  // Each filter appends its ? and its argument together, keeping bindings in step. A true
  // CompatibilityKnown keeps entries with any version bound or any non-empty compatibility list;
  // false keeps those with none.
  sql+=" AND "+Visible("e.id"); foreach(var f in new[]{("entity_type",filter.Kind),("origin",filter.Origin),("review_status",filter.Review)})if(f.Item2!=null){sql+=" AND e."+f.Item1+"=?";args.Add(f.Item2);} foreach(var f in new[]{("category",filter.Category),("stage",filter.Stage)})if(f.Item2!=null){sql+=" AND EXISTS(SELECT 1 FROM facets WHERE entity_id=e.id AND facet=? AND value=?)";args.AddRange([f.Item1,f.Item2]);} if(filter.Problem!=null){sql+=" AND EXISTS(SELECT 1 FROM tool_problems WHERE tool_id=e.id AND problem_id=?)";args.Add(filter.Problem);} if(filter.Level!=null){sql+=" AND d.level=?";args.Add(filter.Level.Value.ToString(CultureInfo.InvariantCulture));} if(filter.CompatibilityKnown is{} known)sql+=" AND "+(known?"":"NOT ")+"(json_extract(e.record_json,'$.compatibility.minimum_version') IS NOT NULL OR json_extract(e.record_json,'$.compatibility.maximum_version') IS NOT NULL "+string.Join("",new[]{"operating_systems","architectures","runtime_requirements","dependencies"}.Select(k=>" OR coalesce(json_array_length(e.record_json,'$.compatibility."+k+"'),0)>0"))+")";
  // Relevance ordering applies only to a non-empty query. Within name_prefix, a name that extends
  // a shorter entity name which itself starts with the query sorts later: for query "Star",
  // "StarNet" comes before "StarNet2". Its two arguments go last because these ? marks come after
  // all filter marks.
  if(sort=="relevance"&&trimmed.Length!=0){sql+=" ORDER BY CASE match_reason WHEN 'exact_name' THEN 0 WHEN 'exact_alias' THEN 1 WHEN 'name_prefix' THEN 2 WHEN 'alias_prefix' THEN 3 WHEN 'name_token_prefix' THEN 4 ELSE 5 END,\nCASE WHEN match_reason='name_prefix' AND EXISTS(SELECT 1 FROM entities base WHERE base.entity_type IN ('process','script') AND length(base.name)<length(e.name) AND substr(lower(e.name),1,length(base.name))=lower(base.name) AND substr(lower(base.name),1,length(?))=lower(?)) THEN 1 ELSE 0 END,score,e.id";args.AddRange([normalized,normalized]);}
  else sql+=sort=="documentationDepth"||sort=="depth"?" ORDER BY d.level DESC,e.name COLLATE NOCASE,e.id":" ORDER BY e.name COLLATE NOCASE,e.id";
  return Rows(sql,args.ToArray()).Select(Summary).ToList(); }
 /// <summary>
 /// Absent description, match_reason or excerpt columns become ""; distribution falls back to
 /// "unresolved" when provenance lacks it.
 /// </summary>
 ToolSummary Summary(Dictionary<string,string> row)
 {var record=J.Object(row.GetValueOrDefault("record_json"));return new ToolSummary(row["id"],row["name"],row["entity_type"],row["origin"],row.GetValueOrDefault("description",""),int.Parse(row["level"]),row["review_status"],row["verification_status"],JsonNode.Parse(row.GetValueOrDefault("categories","[]"))!.AsArray().Select(x=>x.ToString()).ToList(),JsonNode.Parse(row.GetValueOrDefault("stages","[]"))!.AsArray().Select(x=>x.ToString()).ToList(),J.Text(Provenance(row["id"]),"distribution","unresolved"),row.GetValueOrDefault("match_reason",""),row.GetValueOrDefault("excerpt",""));}
 /// <summary>
 /// Runs an unfiltered Browse and returns the requested ids in first-seen order, dropping
 /// duplicates and ids that are unknown or excluded.
 /// </summary>
 public List<ToolSummary> Lookup(IEnumerable<string> ids){var all=Browse().ToDictionary(x=>x.Id);return ids.Distinct().Where(all.ContainsKey).Select(x=>all[x]).ToList();}
 /// <summary>
 /// Returns null for an excluded id or for anything that is not a process or script.
 /// </summary>
 public ToolDetail Detail(string id)
 { if(ExcludedIDs.Contains(id))return null;var row=Rows("SELECT e.record_json,e.guide,d.level,d.assessment_json FROM entities e JOIN documentation d ON d.entity_id=e.id WHERE e.id=? AND e.entity_type IN ('process','script')",id).FirstOrDefault();if(row==null)return null;var rec=J.Object(row["record_json"]);
  // Iterates over a copy so that removing relationships touching excluded ids does not disturb the
  // enumeration.
  var typed=JsonRows("SELECT relationship_json FROM typed_relationships WHERE from_id=? OR to_id=? ORDER BY relation,id","relationship_json",id,id); foreach(var relation in typed.ToArray())if(ExcludedIDs.Contains(J.Text(relation,"from_id",""))||ExcludedIDs.Contains(J.Text(relation,"to_id","")))typed.Remove(relation);
  // For each typed relationship, takes whichever endpoint is not this entity; Lookup later removes
  // repeats and hidden ids.
  var relatedIDs=J.Strings(rec,"related_ids").Concat(J.Strings(rec,"alternatives")).Concat(typed.Select(x=>J.Text(x,"from_id","")==id?J.Text(x,"to_id",""):J.Text(x,"from_id","")));
  // Sources come from the record's source_ids, read by passing record_json into json_each, plus
  // any evidence rows for the entity.
  var sources=JsonRows("SELECT DISTINCT s.source_json,s.id FROM sources s WHERE s.id IN (SELECT value FROM json_each(?,'$.source_ids')) OR s.id IN (SELECT source_id FROM evidence WHERE entity_id=?) ORDER BY s.id","source_json",row["record_json"],id);
  // The held flag is true only when HeldGuide finds a guide with this id.
  var problems=JsonRows("SELECT p.problem_json FROM problems p JOIN tool_problems t ON t.problem_id=p.id WHERE t.tool_id=? ORDER BY p.name,p.id","problem_json",id);var article=Rows("SELECT article_json FROM rich_articles WHERE entity_id=?",id).FirstOrDefault()?.GetValueOrDefault("article_json");FilterProblems(problems);return new(rec,row.GetValueOrDefault("guide",""),int.Parse(row["level"]),J.Object(row["assessment_json"]),Lookup(relatedIDs),typed,sources,problems,article==null?null:J.Object(article),HeldGuide(id)!=null,Provenance(id)); }
 /// <summary>
 /// The LEFT JOINs keep every label for the facet, and count(e.id) counts only visible processes
 /// and scripts, so a label with none shows 0.
 /// </summary>
 public List<TaxonomyItem> Taxonomy(string facet)=>Rows("SELECT t.value,t.label,count(e.id) n FROM taxonomy t LEFT JOIN facets f ON f.facet=t.facet AND f.value=t.value LEFT JOIN entities e ON e.id=f.entity_id AND e.entity_type IN ('process','script') AND "+Visible("e.id")+" WHERE t.facet=? GROUP BY t.value,t.label ORDER BY t.label COLLATE NOCASE,t.value",facet).Select(x=>new TaxonomyItem(x["value"],x["label"],int.Parse(x["n"]))).ToList();
 public JsonArray Problems{get{var p=JsonRows("SELECT problem_json FROM problems ORDER BY name,id","problem_json");FilterProblems(p);return p;}}
 /// <summary>
 /// Mutates the problems in place, copying each tools array before removing entries that point at
 /// excluded ids.
 /// </summary>
 static void FilterProblems(JsonArray problems){foreach(var problem in problems)foreach(var row in J.Array(problem,"tools").ToArray())if(ExcludedIDs.Contains(J.Text(row,"tool_id","")))J.Array(problem,"tools").Remove(row);}
 JsonArray JsonRows(string sql,string field,params string[]args)=>new(Rows(sql,args).Select(x=>JsonNode.Parse(x[field])!).ToArray());
 /// <summary>
 /// Rewrites each ? as $p0, $p1 and so on, throwing before execution if the count differs from
 /// args. NULL columns are left out of the row dictionary, which is why callers use
 /// GetValueOrDefault; other values are converted with the invariant culture.
 /// </summary>
 public List<Dictionary<string,string>> Rows(string sql,params string[] args)
 { using var cmd=db.CreateCommand();int i=0;cmd.CommandText=System.Text.RegularExpressions.Regex.Replace(sql,@"\?",_=>"$p"+i++);if(i!=args.Length)throw new ArgumentException("Invalid query bindings.");i=0;foreach(var arg in args)cmd.Parameters.AddWithValue("$p"+i++,arg);
  using var r=cmd.ExecuteReader();var rows=new List<Dictionary<string,string>>();while(r.Read()){var row=new Dictionary<string,string>();for(i=0;i<r.FieldCount;i++)if(!r.IsDBNull(i))row[r.GetName(i)]=Convert.ToString(r.GetValue(i),CultureInfo.InvariantCulture)??"";rows.Add(row);}return rows; }
 public void Dispose()=>db.Dispose();
}
