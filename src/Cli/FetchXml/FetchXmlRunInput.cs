/*
 * Reads a FetchXML file, confirms it is well-formed, and collects its declared parameters,
 * requiring each name to be consistently either scalar or XML. Values come first from an optional
 * flat JSON object, then from name=value overrides, which may set only scalars and replace any
 * JSON value of the same name. Once every required scalar is present, the values are substituted
 * and the result is parsed again. The code then checks the fetch root, the single entity and its
 * logical name, and the top, page and count attributes. Every rejection is raised as a
 * ConnectionConfigurationException.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using BraneNia.Connections;
using BraneNia.FetchXml;
using BraneNia.FetchXml.Model;

namespace BraneNia.Cli.FetchXml;

internal sealed record FetchXmlRunInput(string Xml, string EntityName){
   internal static async Task<FetchXmlRunInput> ReadAsync(
         string path,string? paramsFile,IReadOnlyList<string> overrides,CancellationToken token){
      string original=await File.ReadAllTextAsync(path,token);
      // Validate the authored envelope before resolver/schema work.
      XElement parsed=ReadXml(original,"FetchXML");
      Microsoft.Language.Xml.XmlDocumentSyntax syntax=Microsoft.Language.Xml.Parser.ParseText(original);
      // Passing null for supplied values and keeping only Parameters gives the parameter list the file
      // declares, before any substitution.
      List<FetchParameter> before=FetchXmlParameterParser
         .ParseParameters(syntax,original,null).Parameters;
      // A name may appear several times if its kind agrees each time. For example, x used twice as
      // a scalar passes, but x as a scalar and then as XML throws.
      Dictionary<string,bool> types=new(StringComparer.Ordinal);
      foreach(FetchParameter parameter in before){
         if(!types.TryAdd(parameter.Name,parameter.IsElementParameter)
               && types[parameter.Name]!=parameter.IsElementParameter)
            throw new ConnectionConfigurationException(
               $"Parameter '{parameter.Name}' is declared as both a scalar and XML.");
      }
      // The key includes the kind, so the required-value check looks up scalars as (name,false).
      Dictionary<(string Name,bool IsElement),string> supplied=new();
      // Throws for any name the file does not declare, so every JSON key and override must match a
      // declared parameter.
      bool IsElement(string name){
         if(!types.TryGetValue(name,out bool isElement))
            throw new ConnectionConfigurationException(
               $"Unknown FetchXML parameter '{name}'.");
         return isElement;
      }
      async Task ReadParamsAsync(string file){
         await using FileStream stream=File.OpenRead(file);
         try{
            using JsonDocument document=await JsonDocument.ParseAsync(
               stream,new JsonDocumentOptions(),token);
            if(document.RootElement.ValueKind!=JsonValueKind.Object)
               throw new ConnectionConfigurationException(
                  "The parameters file must contain one flat JSON object.");
            foreach(JsonProperty item in document.RootElement.EnumerateObject()){
               bool isElement=IsElement(item.Name);
               string value;
               // Strings are accepted for both kinds. Numbers and booleans are accepted only for
               // scalars and kept as raw JSON text, so 5 becomes "5" and true becomes "true".
               // Null, arrays, objects, and non-string XML values fall to the default branch.
               switch(item.Value.ValueKind){
                  case JsonValueKind.String:
                     value=item.Value.GetString()!;
                     break;
                  case JsonValueKind.Number when !isElement:
                  case JsonValueKind.True when !isElement:
                  case JsonValueKind.False when !isElement:
                     value=item.Value.GetRawText();
                     break;
                  default:
                     throw new ConnectionConfigurationException(
                        $"Invalid value for FetchXML parameter '{item.Name}'.");
               }
               // A key repeated inside the JSON object is rejected on its second occurrence.
               if(!supplied.TryAdd((item.Name,isElement),value))
                  throw new ConnectionConfigurationException(
                     $"The parameters file repeats '{item.Name}'.");
               // Wrapping the value in one element lets fragments with sibling elements or bare
               // text parse. The result only validates and is discarded.
               if(isElement) ReadXml(
                  "<fragment>"+value+"</fragment>",
                  $"XML fragment for '{item.Name}'");
            }
         }catch(JsonException){
            // Only JSON parse errors are translated here. Exceptions raised inside the loop are of
            // a different type and pass through unchanged.
            throw new ConnectionConfigurationException(
               "The parameters file is not valid JSON.");
         }
      }
      if(paramsFile is not null) await ReadParamsAsync(paramsFile);
      HashSet<string> names=new(StringComparer.Ordinal);
      foreach(string item in overrides){
         // A missing '=' gives -1 and a leading '=' gives 0, so both are rejected. The value runs
         // past the first '=', so a=b=c gives name a and value b=c.
         int equal=item.IndexOf('=');
         if(equal<=0)
            throw new ConnectionConfigurationException(
               "Use --param name=value for each scalar parameter.");
         string name=item[..equal];
         // Only overrides are tracked, so an override may repeat a name from the JSON file.
         if(!names.Add(name))
            throw new ConnectionConfigurationException(
               $"Parameter '{name}' was specified more than once with --param.");
         if(IsElement(name))
            throw new ConnectionConfigurationException(
               $"Supply XML parameter '{name}' in --params-file.");
         // Indexer assignment overwrites a JSON value for the same scalar.
         supplied[(name,false)]=item[(equal+1)..];
      }
      foreach(FetchParameter parameter in before){
         // XML parameters and scalars with an explicit default are never required.
         if(!parameter.IsElementParameter && !parameter.HasExplicitDefault
               && !supplied.ContainsKey((parameter.Name,false)))
            throw new ConnectionConfigurationException(
               $"Missing required FetchXML parameter '{parameter.Name}'.");
      }
      token.ThrowIfCancellationRequested();
      // Without parameters, the original text and its earlier parse are reused. Otherwise the
      // values are substituted and the text is reparsed, since substitution can produce invalid
      // XML.
      string resolved=before.Count==0?original
         :FetchXmlParameterParser.ParseParameters(syntax,original,supplied).Text;
      XElement root=before.Count==0?parsed
         :ReadXml(resolved,"Resolved FetchXML");
      // Taking two entities is enough to tell exactly one from several. The pattern below then
      // requires the array to hold one element.
      XElement[] entities=[.. root.Elements("entity").Take(2)];
      if(root.Name!="fetch" || entities is not [XElement entity])
         throw new ConnectionConfigurationException(
            "FetchXML must contain a <fetch> root and exactly one <entity>.");
      string? logicalName=(string?)entity.Attribute("name");
      // Allows only ASCII letters, digits and underscores. For example, account_1 passes and
      // my-table fails.
      if(logicalName is not {Length:>0}
            || logicalName.Any(c=>!char.IsAsciiLetterOrDigit(c) && c!='_'))
         throw new ConnectionConfigurationException(
            "The FetchXML entity must have a valid table logical name.");
      // Invariant integer syntax must be positive.
      foreach(string name in new[]{"top","page","count"}){
         XAttribute? value=root.Attribute(name);
         // NumberStyles.Integer permits surrounding whitespace and a sign, so "+5" passes. "0",
         // "-1", "1,000" and values beyond int range all fail.
         if(value is not null && (!int.TryParse(
               value.Value,NumberStyles.Integer,
               CultureInfo.InvariantCulture,out int number)
               || number<=0))
            throw new ConnectionConfigurationException(
               $"The FetchXML '{name}' attribute must be a positive integer.");
      }
      return new FetchXmlRunInput(resolved,logicalName);
   }

   /// <summary>
   /// Prohibiting DTDs makes any DOCTYPE raise an XmlException, which is reported with its line and
   /// column.
   /// </summary>
   private static XElement ReadXml(string source,string description){
      try{
         using StringReader text=new(source);
         XmlReaderSettings documentSettings=new(){
            DtdProcessing=DtdProcessing.Prohibit
         };
         using XmlReader reader=XmlReader.Create(text,documentSettings);
         return XDocument.Load(reader).Root!;
      }catch(XmlException ex){
         throw new ConnectionConfigurationException(
            $"{description} is invalid XML at line {ex.LineNumber}, column {ex.LinePosition}.");
      }
   }
 }
