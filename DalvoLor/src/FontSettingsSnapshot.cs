/*
 * Checks and rebuilds a JSON font-category snapshot: a schema version, a list of categories with
 * ids and names, a map from font ids to category ids, and optionally a preview text and size.
 * Parse turns JSON into nested dictionaries. Core and Validate check every field with the small
 * helpers and build a fresh snapshot. WithPreview, WithoutPreview and Append derive new snapshots
 * that pass back through Core or Validate. Serialize writes keys in ordinal order, so Same and
 * CheckSize see one fixed text for the same content, and rule failures throw InvalidDataException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor
{
    internal static class FontSettingsSnapshot
    {
        internal const int MaximumBytes=786432;

        private static JavaScriptSerializer Serializer()
        {
            // MaxJsonLength counts characters, and a UTF-8 byte count is never below the character
            // count, so the extra 8192 lets slightly oversized text reach CheckSize for its own
            // message; text beyond this limit, or nesting deeper than 16 levels, fails inside the
            // serializer instead.
            return new JavaScriptSerializer{MaxJsonLength=MaximumBytes+8192,RecursionLimit=16};
        }

        internal static Dictionary<string,object> Object(object value)
        {
            // DeserializeObject yields Dictionary<string,object> for JSON objects, so arrays,
            // strings, numbers and null are rejected here.
            var result=value as Dictionary<string,object>;
            if(result==null)throw new InvalidDataException("字体设置格式无效。");
            return result;
        }

        internal static void Fields(Dictionary<string,object> value,params string[] fields)
        {
            // Equal counts plus every name present means the key set matches exactly, with no
            // extra and no missing keys.
            if(value.Count!=fields.Length||fields.Any(field=>!value.ContainsKey(field)))
                throw new InvalidDataException("字体设置字段无效。");
        }

        internal static string Text(object value,int maximum,bool empty=false)
        {
            var text=value as string;
            // Null or non-string values fail, and blank or whitespace-only text fails unless empty
            // is true, which only Preview passes.
            if(text==null||(!empty&&string.IsNullOrWhiteSpace(text)))throw new InvalidDataException("字体设置文字无效。");
            // count tallies code points, not UTF-16 units: a letter followed by one astral
            // character has Length 3 but count 2.
            long count=0;
            for(int i=0;i<text.Length;i++)
            {
                if(char.IsControl(text[i]))throw new InvalidDataException("字体设置文字包含控制字符。");
                // A high surrogate must be followed by a low one and the index skips the pair; a
                // lone low surrogate is rejected on the next line.
                if(char.IsHighSurrogate(text[i])){i++;if(i>=text.Length||!char.IsLowSurrogate(text[i]))throw new InvalidDataException("字体设置文字编码无效。");}
                else if(char.IsLowSurrogate(text[i]))throw new InvalidDataException("字体设置文字编码无效。");
                if(++count>maximum)throw new InvalidDataException("字体设置文字过长。");
            }
            return text;
        }

        private static string Id(object value,bool category=false)
        {
            var result=Text(value,128);
            // Ids use only ASCII letters, digits, underscore and hyphen, up to 128; category ids
            // may not start with "system-", while font ids may.
            if(result.Any(c=>!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'||c=='-'))||
                (category&&result.StartsWith("system-",StringComparison.Ordinal)))
                throw new InvalidDataException("字体分类标识无效。");
            return result;
        }

        internal static long Integer(object value)
        {
            // JSON integers arrive as int or long; decimals, strings and null become -1 and are
            // rejected.
            var result=value is int ? (int)value : value is long ? (long)value : -1;
            // The upper bound is 2^53−1, the largest integer a JSON double holds exactly.
            if(result<0||result>9007199254740991L)throw new InvalidDataException("字体设置版本无效。");
            return result;
        }

        /// <summary>
        /// Iterator method: the type check runs only when the result is first enumerated, not when
        /// Array is called.
        /// </summary>
        private static IEnumerable<object> Array(object value)
        {
            if(!(value is IEnumerable)||value is string||value is IDictionary)
                throw new InvalidDataException("字体设置列表无效。");
            foreach(var item in (IEnumerable)value)yield return item;
        }

        internal static Dictionary<string,object> Preview(object value)
        {
            var data=Object(value);Fields(data,"text","size");
            var text=Text(data["text"],120,true);
            var size=Integer(data["size"]);
            // Size must be 8 to 200; text may be empty but not longer than 120 code points.
            if(size<8||size>200)throw new InvalidDataException("字体预览字号无效。");
            return new Dictionary<string,object>{{"text",text},{"size",size}};
        }

        internal static Dictionary<string,object> Core(object value)
        {
            var data=Object(value);Fields(data,"schemaVersion","categories","assignments");
            if(Integer(data["schemaVersion"])!=1)throw new InvalidDataException("字体设置版本不支持。");
            // The raw input is measured before any per-item work.
            CheckSize(data);
            var categories=new List<object>();
            var ids=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in Array(data["categories"]))
            {
                var entry=Object(item);Fields(entry,"id","name");
                var id=Id(entry["id"],true);
                // Add returns false on a repeated id, and the count test fails on the 257th
                // category.
                if(!ids.Add(id)||ids.Count>256)throw new InvalidDataException("字体分类重复或超过 256 个。");
                categories.Add(new Dictionary<string,object>{{"id",id},{"name",Text(entry["name"],64)}});
            }
            // Categories are read first so that ids is complete before assignment values are
            // checked against it.
            var rawAssignments=Object(data["assignments"]);
            if(rawAssignments.Count>10000)throw new InvalidDataException("字体归属超过 10000 项。");
            var assignments=new Dictionary<string,object>(StringComparer.Ordinal);
            foreach(var item in rawAssignments)
            {
                var font=Id(item.Key);
                // SortedSet drops repeats and orders ordinally, so ["b","a","b"] is stored as
                // ["a","b"].
                var set=new SortedSet<string>(StringComparer.Ordinal);
                foreach(var raw in Array(item.Value))
                {
                    var category=Id(raw,true);
                    if(!ids.Contains(category))throw new InvalidDataException("字体归属引用了不存在的分类。");
                    set.Add(category);
                }
                assignments[font]=set.ToArray();
            }
            // The output is built fresh, and schemaVersion is the int 1 whatever numeric type came
            // in.
            return new Dictionary<string,object>{{"schemaVersion",1},{"categories",categories},{"assignments",assignments}};
        }

        internal static Dictionary<string,object> Validate(object value)
        {
            // Unlike Core, preview is required here; size is checked on the input and again on the
            // rebuilt result.
            var data=Object(value);Fields(data,"schemaVersion","categories","assignments","preview");CheckSize(data);
            var result=Core(new Dictionary<string,object>{{"schemaVersion",data["schemaVersion"]},{"categories",data["categories"]},{"assignments",data["assignments"]}});
            result["preview"]=Preview(data["preview"]);CheckSize(result);return result;
        }
        internal static Dictionary<string,object> WithPreview(object core,object preview)
        {
            // Validate re-runs every rule on the combined object, including the size limit with
            // the preview added.
            var result=Core(core);result["preview"]=Preview(preview);return Validate(result);
        }
        internal static Dictionary<string,object> Append(object local,object cloud)
        {
            // local carries no preview, while cloud must carry one, which is then dropped from the
            // merged result.
            var result=Core(local);var incoming=Validate(cloud);
            // categories is Core's fresh list, so additions go straight into the result; existing
            // mirrors it for name lookups.
            var categories=(List<object>)result["categories"];var existing=categories.Select(Object).ToList();
            var ids=new HashSet<string>(existing.Select(item=>(string)item["id"]),StringComparer.Ordinal);
            var map=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(var item in Array(incoming["categories"]).Select(Object))
            {
                var oldId=(string)item["id"];var name=(string)item["name"];
                // Categories merge by exact name, so a cloud category whose name already exists
                // reuses the local id; since added entries join existing, a later cloud category
                // with the same name maps to the first one.
                var match=existing.FirstOrDefault(entry=>(string)entry["name"]==name);
                if(match!=null){map[oldId]=(string)match["id"];continue;}
                var newId=oldId;
                // A taken id under a new name becomes "backup-" plus 32 hex digits; local {a,
                // Serif} with cloud {a, Sans} and {b, Serif} gives a→backup-…, b→a.
                if(ids.Contains(newId))newId="backup-"+Guid.NewGuid().ToString("N");
                ids.Add(newId);map[oldId]=newId;
                var added=new Dictionary<string,object>{{"id",newId},{"name",name}};
                categories.Add(added);existing.Add(added);
            }
            var assignments=Object(result["assignments"]);
            foreach(var item in Object(incoming["assignments"]))
            {
                var set=new SortedSet<string>(StringComparer.Ordinal);
                if(assignments.TryGetValue(item.Key,out var old))foreach(var id in Array(old))set.Add((string)id);
                // Validate ensured every cloud category id has a map entry; each font gets the
                // sorted union of its local ids and its remapped cloud ids.
                foreach(var id in Array(item.Value))set.Add(map[(string)id]);
                assignments[item.Key]=set.ToArray();
            }
            // The final Core pass applies the limits to the merged data, so a merge past 256
            // categories, 10000 fonts or MaximumBytes throws.
            return Core(result);
        }
        internal static Dictionary<string,object> WithoutPreview(Dictionary<string,object> snapshot)
        {
            // Drops preview by rebuilding through Core, so snapshot must hold the three keys.
            return Core(new Dictionary<string,object>{{"schemaVersion",snapshot["schemaVersion"]},{"categories",snapshot["categories"]},{"assignments",snapshot["assignments"]}});
        }
        /// <summary>
        /// A value that is not a list throws when Any enumerates it.
        /// </summary>
        internal static bool EmptyCategories(Dictionary<string,object> snapshot){return !Array(snapshot["categories"]).Any();}
        private static object CanonicalValue(object value)
        {
            // Dictionaries become ordinally sorted copies and non-string enumerables become lists,
            // recursively, so key insertion order never changes the JSON while list order is kept.
            var dictionary=value as IDictionary<string,object>;
            if(dictionary!=null)
            {
                var result=new SortedDictionary<string,object>(StringComparer.Ordinal);
                foreach(var item in dictionary)result[item.Key]=CanonicalValue(item.Value);
                return result;
            }
            var enumerable=value as IEnumerable;
            if(enumerable!=null&&!(value is string))
            {
                var result=new List<object>();
                foreach(var item in enumerable)result.Add(CanonicalValue(item));
                return result;
            }
            return value;
        }
        internal static string Serialize(object value){return Serializer().Serialize(CanonicalValue(value));}
        /// <summary>
        /// Content that differs only in key order counts as the same, but a different category
        /// order does not.
        /// </summary>
        internal static bool Same(object left,object right){return string.Equals(Serialize(left),Serialize(right),StringComparison.Ordinal);}
        /// <summary>
        /// Bytes are counted, not characters, so each non-ASCII character adds two to four bytes.
        /// </summary>
        private static void CheckSize(object value){if(Encoding.UTF8.GetByteCount(Serialize(value))>MaximumBytes)throw new InvalidDataException("字体设置超过 768 KiB。");}
        internal static Dictionary<string,object> Parse(string value)
        {
            // Only the top level is checked here; field rules come from Core or Validate.
            return Object(Serializer().DeserializeObject(value));
        }
    }
}
