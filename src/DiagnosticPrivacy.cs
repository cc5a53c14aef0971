/*
 * Scrubs diagnostic text and JSON before it is reported, replacing credential pairs, UUIDs, URLs,
 * user-profile paths and long opaque tokens with placeholders. Text applies the patterns in a
 * fixed order and caps the length. Json rebuilds an element through Write, which walks it
 * recursively, drops denylisted property names and sends every string through Text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace JalnoRia.Windows.Services;
public static class DiagnosticPrivacy
{
    /// <summary>
    /// Each pattern has a 100 ms match timeout, and a timeout in any of them makes Text return a
    /// fixed placeholder instead of partly scrubbed text.
    /// </summary>
    static readonly Regex Uuid=new(@"(?i)\b[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\b",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
    static readonly Regex Secrets=new(@"(?i)(password|passwd|authorization|bearer|access[_-]?token|refresh[_-]?token|private[_ -]?key|client[_-]?secret)\s*[:= ]\s*[^\s,;]+",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
    static readonly Regex Url=new(@"(?i)\b(?:https?|vless|vmess|trojan|ss)://[^\s<>""']+",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
    static readonly Regex UserPath=new(@"(?i)[a-z]:\\Users\\[^\s""<>]+",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
    static readonly Regex Opaque=new(@"[A-Za-z0-9_+/=-]{80,}",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
    public static string Text(string value,int limit=2000)
    {
        if(string.IsNullOrEmpty(value))return "";
        // Input is cut to 16384 characters before matching to bound regex work, while the caller's
        // limit is applied only after replacement, since placeholders change the length.
        value=value[..Math.Min(value.Length,16384)];
        try{value=Secrets.Replace(value,"[redacted]");value=Uuid.Replace(value,"[redacted-uuid]");value=Url.Replace(value,"[address redacted]");value=UserPath.Replace(value,"[user path]");value=Opaque.Replace(value,"[opaque value]");
        return value[..Math.Min(value.Length,limit)];}
        catch(RegexMatchTimeoutException){return "[redaction limit]";}
    }
    public static string BoundedError(string value)=>Text(value,500);
    public static JsonElement Json(JsonElement value)
    {using var stream=new MemoryStream();using var writer=new Utf8JsonWriter(stream);Write(writer,value,0);writer.Flush();using var document=JsonDocument.Parse(stream.ToArray());return document.RootElement.Clone();}
    static void Write(Utf8JsonWriter writer,JsonElement value,int depth)
    {if(depth>24){writer.WriteStringValue("[depth limit]");return;}switch(value.ValueKind){case JsonValueKind.Object:writer.WriteStartObject();foreach(var p in value.EnumerateObject().Take(100)){var k=p.Name.Replace("_","").Replace("-","").ToLowerInvariant();if(k is not("password"or"privatekey"or"credential"or"accesstoken"or"credentials"or"commandline"or"refreshtoken"or"authorization"or"profilecontent"or"connectionstring")){writer.WritePropertyName(p.Name);Write(writer,p.Value,depth+1);}}writer.WriteEndObject();break;case JsonValueKind.Array:writer.WriteStartArray();foreach(var item in value.EnumerateArray().Take(1000))Write(writer,item,depth+1);writer.WriteEndArray();break;case JsonValueKind.String:writer.WriteStringValue(Text(value.GetString()??""));break;default:value.WriteTo(writer);break;}}
}
