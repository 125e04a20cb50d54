/*
 * Remembers the latest time each topic was seen for a user and project. The map is kept in memory
 * and saved to an XML file, by default under the local application data folder.
 */
using System;using System.Globalization;using System.IO;using System.Linq;using System.Xml;using System.Xml.Linq;namespace Lanrilor.Bcf.Core{public sealed class TopicReadState{private readonly string _path;private readonly System.Collections.Generic.Dictionary<string,DateTime> _read=new System.Collections.Generic.Dictionary<string,DateTime>(System.StringComparer.OrdinalIgnoreCase);
/// <summary>
/// A missing, locked or malformed file leaves the map empty instead of failing. Entries with a
/// blank key or an unparseable time are skipped, and a repeated key keeps its last value.
/// </summary>
public TopicReadState(string path=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANRILOR","BCF Manager","topic-read-state.xml");try{if(File.Exists(_path))foreach(var element in XDocument.Load(_path).Root?.Elements("read")??Enumerable.Empty<XElement>()){var key=(string)element.Attribute("key");DateTime at;if(!string.IsNullOrWhiteSpace(key)&&DateTime.TryParse((string)element.Attribute("at"),null,DateTimeStyles.RoundtripKind,out at))_read[key]=at;}}catch(Exception ex) when(ex is IOException||ex is XmlException||ex is UnauthorizedAccessException){}}
/// <summary>
/// A null user or project becomes "local". Keys compare case-insensitively through the dictionary.
/// </summary>
private static string Key(string user,string project,string topic){return(user??"local")+"|"+(project??"local")+"|"+topic;}
public bool IsUnread(string user,string project,string topic,DateTime at){DateTime known;return!string.IsNullOrWhiteSpace(topic)&&(!_read.TryGetValue(Key(user,project,topic),out known)||at.ToUniversalTime()>known.ToUniversalTime());}
/// <summary>
/// The stored time only moves forward: with 10:00Z stored, marking 09:00Z does nothing. The whole
/// map is written to a temporary file that then replaces the old one. A write failure is ignored,
/// and the newer time then lives only in memory.
/// </summary>
public void Mark(string user,string project,string topic,DateTime at){if(string.IsNullOrWhiteSpace(topic))return;var key=Key(user,project,topic);DateTime known;if(_read.TryGetValue(key,out known)&&known.ToUniversalTime()>=at.ToUniversalTime())return;_read[key]=at;string temporary=null;try{Directory.CreateDirectory(Path.GetDirectoryName(_path));temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";new XDocument(new XElement("reads",_read.Select(item=>new XElement("read",new XAttribute("key",item.Key),new XAttribute("at",item.Value.ToUniversalTime().ToString("o")))))).Save(temporary);if(File.Exists(_path))File.Replace(temporary,_path,null);else File.Move(temporary,_path);}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){}finally{if(temporary!=null)try{File.Delete(temporary);}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){}}}}}
