/*
 * Converts objects to JSON text and back with Newtonsoft.Json, using its own converters for
 * DataRow, DataTable and DataSet. JsonHelper builds a fresh JsonSerializer per call, sets the
 * shared options and adds the one converter that matches the value's type. DataSetConverter reads
 * and writes its tables through DataTableConverter, which in turn handles its rows through
 * DataRowConverter. A table is written as an object with one property, named after the table, that
 * holds an array of row objects. A set is written the same way, with an array of such table
 * objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public class JsonHelper : MarshalByRefObject // 2012-05-09 为在反射中传递方法而增加继承
    {
        /// <summary>
        /// Lazily created shared instance returned by getInstance; the public constructor still
        /// allows other instances.
        /// </summary>
        private static JsonHelper s_jsonhelper;

        /// <summary>
        /// Dates are written with the given custom format through IsoDateTimeConverter. A new
        /// serializer per call keeps converters from piling up across calls.
        /// </summary>
        public string Serialize(Object value, string sDateTimeFormat)
        {
            JsonSerializer js = new JsonSerializer();

            Newtonsoft.Json.Converters.IsoDateTimeConverter isoConverter = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
            //仅在此情况下指定format为类输出；其它情况应该也是可以的
            isoConverter.DateTimeFormat = sDateTimeFormat;

            js.Converters.Add(isoConverter);
            return p_Serialize(js, value);
        }
        public string Serialize(Object value)
        {
            JsonSerializer js = new JsonSerializer();

            Newtonsoft.Json.Converters.IsoDateTimeConverter isoConverter = new Newtonsoft.Json.Converters.IsoDateTimeConverter();
            // Default date format with no fractional seconds and no time zone, so that information
            // is not written out.
            isoConverter.DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

            js.Converters.Add(isoConverter);
            return p_Serialize(js, value);
        }
        #region Serialize过程
        private string p_Serialize(JsonSerializer js, object value)
        {
            if (js == null)
                js = new JsonSerializer();

            // Null-valued members are left out of the output; the creation and missing-member
            // settings only matter when reading.
            js.NullValueHandling = NullValueHandling.Ignore;
            js.ObjectCreationHandling = ObjectCreationHandling.Replace;
            js.MissingMemberHandling = MissingMemberHandling.Ignore;
            js.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;

            // value must not be null, since its runtime type picks the converter, and only the
            // first matching data type gets one.
            if (typeof(System.Data.DataRow).IsAssignableFrom(value.GetType()))
                js.Converters.Add(new DataRowConverter());
            else if (typeof(System.Data.DataTable).IsAssignableFrom(value.GetType()))
            {
                js.Converters.Add(new DataTableConverter());
            }
            else if (typeof(System.Data.DataSet).IsAssignableFrom(value.GetType()))
                js.Converters.Add(new DataSetConverter());

            StringWriter sw = new StringWriter();
            JsonTextWriter jw = new JsonTextWriter(sw);
            // Output is compact single-line JSON with double-quoted names and strings.
            jw.Formatting = Formatting.None;
            jw.QuoteChar = '"';

            js.Serialize(jw, value);
            String sRslt = sw.ToString();

            jw.Close();
            sw.Close();

            return sRslt;
        }
        #endregion

        public T1 Deserialize<T1>(string sJsonText)
        {
            return (T1)Deserialize(sJsonText, typeof(T1));
        }
        /// <summary>
        /// Uses the same options as writing, except that reference loops are ignored, and picks the
        /// data converter from valueType rather than from a value.
        /// </summary>
        public object Deserialize(string sJsonText, Type valueType)
        {
            JsonSerializer js = new JsonSerializer();
            js.NullValueHandling = NullValueHandling.Ignore;
            js.ObjectCreationHandling = ObjectCreationHandling.Replace;
            js.MissingMemberHandling = MissingMemberHandling.Ignore;
            js.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            if (typeof(System.Data.DataRow).IsAssignableFrom(valueType))
                js.Converters.Add(new DataRowConverter());
            else if (typeof(System.Data.DataTable).IsAssignableFrom(valueType))
            {
                js.Converters.Add(new DataTableConverter());
            }
            else if (typeof(System.Data.DataSet).IsAssignableFrom(valueType))
                js.Converters.Add(new DataSetConverter());

            JsonTextReader jr = null;
            object oRslt;
            try
            {
                jr = new JsonTextReader(new StringReader(sJsonText));
                oRslt = js.Deserialize(jr, valueType);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                // Only ArgumentOutOfRangeException triggers a second try; reader errors and any
                // other exception propagate unchanged. The retry parses from the first '{' after
                // index 0 up to the last '}' before the final character. For example, r:{"a":1};
                // gives iBeg 2 and iEnd 8 and parses {"a":1}. If either brace is missing,
                // Substring throws and that exception propagates.
                if (jr != null)
                {
                    jr.Close();
                    jr = null;
                }
                // 不是合法的json字符串
                // 去除开头的“xyz:”部分和结尾无法被直接识别的终结标记
                int iBeg = sJsonText.IndexOf('{', 1);
                int iEnd = sJsonText.LastIndexOf('}', sJsonText.Length - 2);
                jr = new JsonTextReader(new StringReader(sJsonText.Substring(iBeg, iEnd - iBeg + 1)));
                oRslt = js.Deserialize(jr, valueType);
            }
            finally
            {
                if (jr != null)
                    jr.Close();
            }

            return oRslt;
        }

        public JsonHelper()
	    {
	    }


        public static JsonHelper getInstance()
        {
            if (s_jsonhelper == null)
            {
                s_jsonhelper = new JsonHelper();
            }
            return s_jsonhelper;
        }
    }
    public class DataRowConverter : JsonConverter
    {
        /// <summary>
        /// Writes one object with a property per column, in column order. Value-typed cells keep
        /// their JSON type, while reference-typed cells, DBNull included, are written as their
        /// ToString text.
        /// </summary>
        public override void WriteJson(JsonWriter jw, object dataRow, JsonSerializer js)
        {
            System.Data.DataRow dr = dataRow as System.Data.DataRow;
            jw.WriteStartObject();
            foreach (System.Data.DataColumn dc in dr.Table.Columns)
            {
                jw.WritePropertyName(dc.ColumnName);
                js.Serialize(jw, dr[dc].GetType().IsValueType ? dr[dc] : dr[dc].ToString());
            }
            jw.WriteEndObject();
        }

        public override bool CanConvert(Type valueType)
        {
            return typeof(System.Data.DataRow).IsAssignableFrom(valueType);
        }

        /// <summary>
        /// Only a JSON object becomes a row, returned detached from any table; null, arrays and
        /// other tokens give null.
        /// </summary>
        public override object ReadJson(JsonReader jr, Type objectType, object existingValue, JsonSerializer js)
        {
            if (jr.TokenType == JsonToken.Null)
            {
                return null;
            }
            else if (jr.TokenType == JsonToken.StartArray)
            {
            }
            else if (jr.TokenType == JsonToken.StartObject)
            {
                JObject jo = JObject.Load(jr);
                return ReadJson(jo, null);
            }

            return null;
        }

        /// <summary>
        /// When dtNA is null or has no columns, the columns are created from this object's property
        /// names as DataColumn(name), which defaults to string type. Later rows must therefore use
        /// only names found there. The row comes from NewRow but is not added, so the caller adds
        /// it.
        /// </summary>
        public System.Data.DataRow ReadJson(JObject jo, System.Data.DataTable dtNA = null)
        {
            System.Data.DataRow drRslt;

            if (dtNA == null || dtNA.Columns.Count == 0)
            {
                foreach (JProperty jp in jo.Properties())
                {
                    if (dtNA == null)
                        dtNA = new System.Data.DataTable("n/a");

                    dtNA.Columns.Add(new System.Data.DataColumn(jp.Name));
                }
            }
            if (dtNA == null)
                dtNA = new System.Data.DataTable("n/a");
            drRslt = dtNA.NewRow();

            foreach (JProperty jp in jo.Properties())
            {
                // Only string, date, boolean, integer and float tokens are copied, matched by their
                // JTokenType name. Nulls, arrays and objects leave the cell unset.
                switch (jp.Value.Type.ToString())
                {
                    case "String":
                        drRslt[jp.Name] = (string)jp.Value;
                        break;
                    case "Date":
                        drRslt[jp.Name] = (DateTime)jp.Value;
                        break;
                    case "Boolean":
                        drRslt[jp.Name] = (bool)jp.Value;
                        break;
                    case "Integer":
                        drRslt[jp.Name] = (long)jp.Value;
                        break;
                    case "Float":
                        drRslt[jp.Name] = (double)jp.Value;
                        break;
                }
            }

            return drRslt;
        }
    }
    public class DataTableConverter : JsonConverter
    {
        /// <summary>
        /// Writes {"TableName":[row, ...]} with each row produced by DataRowConverter, e.g. a table
        /// Users with one row gives {"Users":[{"Id":1,"Name":"x"}]}.
        /// </summary>
        public override void WriteJson(JsonWriter jw, object dataTable, JsonSerializer js)
        {
            System.Data.DataTable dt = dataTable as System.Data.DataTable;
            jw.WriteStartObject();
            jw.WritePropertyName(dt.TableName);
            jw.WriteStartArray();
            DataRowConverter conv = new DataRowConverter();
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                conv.WriteJson(jw, dr, js);
            }
            jw.WriteEndArray();
            jw.WriteEndObject();
        }

        public override bool CanConvert(Type valueType)
        {
            return typeof(System.Data.DataTable).IsAssignableFrom(valueType);
        }

        public override object ReadJson(JsonReader jr, Type objectType, object existingValue, JsonSerializer js)
        {
            if (jr.TokenType == JsonToken.Null)
            {
                return null;
            }
            else if (jr.TokenType == JsonToken.StartArray)
            {
            }
            else if (jr.TokenType == JsonToken.StartObject)
            {
                JObject jo = JObject.Load(jr);
                return ReadJson(jo);
            }
            return null;
        }
        /// <summary>
        /// Expects one property whose name becomes the table name and whose value is the row array;
        /// with several properties the last one wins. The table starts with no columns, so the
        /// first row defines them.
        /// </summary>
        public System.Data.DataTable ReadJson(JObject jo)
        {
            System.Data.DataTable dtRslt = new System.Data.DataTable("n/a");
            JArray jaRows = null;
            foreach (JProperty jp in jo.Properties())
            {
                dtRslt.TableName = jp.Name;
                jaRows = (JArray)jp.Value;
            }

            DataRowConverter drConv = new DataRowConverter();
            foreach (JObject joRow in jaRows.Children<JObject>())
            {
                System.Data.DataRow dr = drConv.ReadJson(joRow, dtRslt);
                dtRslt.Rows.Add(dr);
            }

            return dtRslt;
        }
    }
    public class DataSetConverter : JsonConverter
    {
        /// <summary>
        /// Nests tables in an array under the set's name, e.g. {"S":[{"T1":[...]},{"T2":[...]}]},
        /// with each table written by DataTableConverter.
        /// </summary>
        public override void WriteJson(JsonWriter jw, object dataset, JsonSerializer js)
        {
            System.Data.DataSet ds = dataset as System.Data.DataSet;
            jw.WriteStartObject();
            jw.WritePropertyName(ds.DataSetName);
            jw.WriteStartArray();
            DataTableConverter conv = new DataTableConverter();
            foreach (System.Data.DataTable dt in ds.Tables)
            {
                conv.WriteJson(jw, dt, js);
            }
            jw.WriteEndArray();
            jw.WriteEndObject();
        }

        public override bool CanConvert(Type valueType)
        {
            return typeof(System.Data.DataSet).IsAssignableFrom(valueType);
        }

        public override object ReadJson(JsonReader jr, Type objectType, object existingValue, JsonSerializer js)
        {
            if (jr.TokenType == JsonToken.Null)
            {
                return null;
            }
            else if (jr.TokenType == JsonToken.StartArray)
            {
            }
            else if (jr.TokenType == JsonToken.StartObject)
            {
                // Mirrors the written shape: the last property names the set, and each object in
                // its array is read back as one table.
                System.Data.DataSet dsRslt = new System.Data.DataSet("n/a");
                JObject jo = JObject.Load(jr);
                JArray jaTables = null;
                foreach (JProperty jp in jo.Properties())
                {
                    dsRslt.DataSetName = jp.Name;
                    jaTables = (JArray)jp.Value;
                }

                DataTableConverter dtConv = new DataTableConverter();
                foreach (JObject joTable in jaTables.Children<JObject>())
                {
                    System.Data.DataTable dt = dtConv.ReadJson(joTable);
                    dsRslt.Tables.Add(dt);
                }
                return dsRslt;
            }
            return null;
        }

    }
}
