/*
 * Serves a map search over HTTP. Query-string values are copied into instance fields, and one
 * stored-procedure query supplies the rows. The f parameter picks the output: an HTML form with a
 * result table, a bare JSON array, or a callback-wrapped JSON object. ProcessRequest hands the
 * same seven values to each generator, and every generator calls getSearchResults for its data.
 * Errors go through WriteError, which replaces the response with a JSON error object in the JSON
 * modes but only appends text in HTML mode.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Maps.Search.DataModel;

namespace Maps.Internet.ViewerWebServices
{
    public class Search : IHttpHandler
    {
        /// <summary>
        /// Parsed request values are held in fields. IsReusable returns false, so ASP.NET does not
        /// share an instance between requests. A parameter missing from the query string leaves its
        /// field null, or 0 for searchlimit.
        /// </summary>
        String searchterm;
        String searchclass;
        int searchlimit;
        String searchextent;
        String searchextenttype;
        String searchgeotag;

        public void ProcessRequest(HttpContext context)
        {

            // Any other f leaves both flags false and falls through to HTML, including a missing f
            // or a value such as xml. ToLower lets JSON or PJson match.
            String f = "html";
            bool isJson = false;
            bool isPJson = false;
            try
            {
                if (context.Request.QueryString["f"] != null)
                {
                    f = context.Request.QueryString["f"].ToLower();
                    if (f == "json")
                    {
                        isJson = true;
                        isPJson = false;

                    }
                    if (f == "pjson")
                    {
                        isJson = true;
                        isPJson = true;

                    }
                }
                if (context.Request.QueryString["searchterm"] != null)
                    searchterm = context.Request.QueryString["searchterm"];
                if (context.Request.QueryString["searchclass"] != null)
                    searchclass = context.Request.QueryString["searchclass"];
                if (context.Request.QueryString["searchlimit"] != null)
                    searchlimit = Int32.Parse(context.Request.QueryString["searchlimit"]);
                if (context.Request.QueryString["searchextent"] != null)
                    searchextent = context.Request.QueryString["searchextent"];
                if (context.Request.QueryString["searchextenttype"] != null)
                    searchextenttype = context.Request.QueryString["searchextenttype"];
                if (context.Request.QueryString["searchgeotag"] != null)
                    searchgeotag = context.Request.QueryString["searchgeotag"];
            }
            catch (Exception ex)
            {
                // In the JSON modes WriteError ends the response, so the generators below do not
                // run. In HTML mode only a text line is written and the page is still built.
                WriteError(context, ex.Message, isJson);
            }


            try
            {


                // Exactly one path runs. html writes the header, then the rows, then the footer.
                // json writes a bare array, and pjson writes a wrapped object. The form header
                // goes out first, so it still appears if the query later fails.
                if (!isJson)
                    GenerateHtmlHeader(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);

                if (isJson && !isPJson)
                {
                    GenerateJson(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);
                }

                if (isJson)
                {
                    if (isPJson)
                    {
                        GenerateJsonP(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);
                    }
                }

                if (!isJson && !isPJson)
                {
                    GenerateHtml(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);
                    GenerateHtmlFooter(context);
                }


            }
            catch (Exception ex)
            {
                // In HTML mode the error text lands after any header or rows already written, and
                // the footer below then closes the page.
                WriteError(context, ex.Message, isJson);

                if (isJson)
                {
                    WriteError(context, "Unable to search: Parameters are null", isJson);
                }
                if (!isJson)
                {

                    GenerateHtmlFooter(context);
                }
            }

        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }



        /// <summary>
        /// Runs the stored procedure named by the ViewerSettings.SearchProcedure app setting on the
        /// ViewerSettings connection. It maps each row to a SearchResult and returns the list
        /// sorted by label.
        /// </summary>
        private List<SearchResult> getSearchResults(String searchterm, String searchclass, int searchlimit, String searchextent, String searchextenttype, String searchgeotag)
        {

            List<SearchResult> results = new List<SearchResult>();
            // A null term returns an empty list without touching the database or adding the
            // placeholder row, so HTML shows an empty table and JSON an empty array. An
            // empty-string term still runs the query.
            if (searchterm == null)
            {
                return results;
            }

            string connectString = ConfigurationManager.ConnectionStrings["ViewerSettings"].ConnectionString;
            SqlConnection conn = new SqlConnection(connectString);
            string readString = ConfigurationManager.AppSettings["ViewerSettings.SearchProcedure"];
            SqlCommand cmd = new SqlCommand(readString, conn);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            // Values are passed as typed parameters rather than spliced into the command text.
            // searchlimit is sent as given, so it is 0 when the query string omits it.
            cmd.Parameters.Add("@searchlimit", System.Data.SqlDbType.Int).Value = searchlimit;
            cmd.Parameters.Add("@searchterm", System.Data.SqlDbType.VarChar).Value = searchterm;
            cmd.Parameters.Add("@searchclass", System.Data.SqlDbType.VarChar).Value = searchclass;
            cmd.Parameters.Add("@searchextent", System.Data.SqlDbType.VarChar).Value = searchextent;
            cmd.Parameters.Add("@searchextenttype", System.Data.SqlDbType.VarChar).Value = searchextenttype;
            cmd.Parameters.Add("@searchgeotag", System.Data.SqlDbType.VarChar).Value = searchgeotag;

            SqlDataReader reader = null;
            try
            {

                conn.Open();

                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Columns are read by position: 0 key, 1 class, 4 label, 5 description, 6 and
                    // 7 x and y, 8 the int outSR, 9 and 10 longitude and latitude. Columns 2 and 3
                    // are not read. Each read column must hold a non-NULL value of the matching
                    // type, or the getter throws.
                    SearchResultDetail searchResultDetail =
                        new SearchResultDetail() {
                        searchkey = reader.GetString(0),
                        searchclass = reader.GetString(1),
                        keydescription = reader.GetString(5),
                        x = reader.GetDouble(6),
                        y = reader.GetDouble(7),
                        outSR = reader.GetInt32(8),
                        longitude = reader.GetDouble(9),
                        latitude = reader.GetDouble(10)
                    };

                    SearchResult searchResult =
                        new SearchResult() {
                            label = reader.GetString(4),
                            value = searchResultDetail
                        };

                    results.Add(searchResult);

                }

                // Sorting by label replaces the procedure's row order. For example, labels Te Aro
                // and Aro Valley come out as Aro Valley, Te Aro.
                results = results.OrderBy(o => o.label).ToList();

                // When a query returns nothing, one placeholder row is returned instead of an
                // empty list. outSR is set to 0 here, overriding the constructor's default, while
                // longitude and latitude keep the constructor's 0.
                if (results.Count == 0)
                {
                    SearchResultDetail searchResultDetail =
                        new SearchResultDetail() {
                        searchkey = "No Matching Results",
                        searchclass = "",
                        keydescription = "No Matching Results",
                        x = 0.0,
                        y = 0.0,
                        outSR = 0
                    };

                    SearchResult searchResult =
                        new SearchResult() {
                            label = "",
                            value = searchResultDetail
                        };

                    results.Add(searchResult);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The reader is closed before the connection, whether reading succeeded or threw.
                // reader is still null if Open or ExecuteReader failed.
                if (reader != null)
                    reader.Close();
                conn.Close();
            }
            return results;
        }



        /// <summary>
        /// In JSON mode any buffered output is discarded, an error object with code 500 in its body
        /// is written, and the response ends. The message goes through JavaScriptSerializer, so
        /// embedded quotes become \". HTML mode appends the text after existing output.
        /// </summary>
        private static void WriteError(HttpContext context, String error, Boolean isJson)
        {
            if (isJson)
            {
                context.Response.Clear();
                context.Response.Write("{\"error\":" + "{\"code\":" + "500" + ",\"message\":" + new JavaScriptSerializer().Serialize(error) + "}" + "}");
                context.Response.End();
                return;
            }
            context.Response.Write("Unable to search: " + error);
        }



        /// <summary>
        /// searchlimit and searchextenttype are local copies here. The defaults of 20 for a zero
        /// limit and NZTM for a missing type only change what the form shows; the query still
        /// receives the original values.
        /// </summary>
        private static void GenerateHtmlHeader(HttpContext context, String searchterm, String searchclass, int searchlimit, String searchextent, String searchextenttype, String searchgeotag)
        {
            if (searchlimit.Equals(0))
                searchlimit = 20;
            if (searchextenttype == null)
                searchextenttype = "NZTM";

            // Free-text values are HTML-encoded before going into value attributes. The
            // extent-type select marks the current value SELECTED, so a resubmit keeps it.
            context.Response.ContentType = "text/html";
            context.Response.Write(@"
    <html><head><title>Custom REST Service - Search Service</title>
    <style type=""text/css"">
    body{PADDING-LEFT: 10px;BACKGROUND: #fff;FONT-FAMILY: Verdana, Arial, Helvetica, sans-serif;MIN-WIDTH: 780px;}
    table {FONT-SIZE:0.9em;}
    .bckgrnd {PADDING: 5px;BORDER: #000 1px solid;BACKGROUND-COLOR: #E5EFF7;}
    .main {FONT-SIZE:0.8em;}
    .frm {PADDING: 5px;MARGIN: 10px 0px 3px;FONT-SIZE:0.9em;BORDER: #000 1px solid;BACKGROUND-COLOR: #E5EFF7;}
    </style>
    </head>
    <body onload=""document.lform.searchterm.focus();"">
    <div class=""main"">
    <h3 class=""bckgrnd"">Custom REST Service - Search Service</h3>
    <form name=""lform"">
    <table class=""frm"">
    <tr>
    <td>Input Search Term (required): </td>
    <td><input id='searchterm' type=""text"" name=""searchterm"" size=""50"" value=""" + HttpUtility.HtmlEncode(searchterm) + @"""/></td>
    </tr>
    <tr>
    <td>Search Class (optional): </td>
    <td><input id='searchclass' type=""text"" name=""searchclass"" size=""50"" value=""" + HttpUtility.HtmlEncode(searchclass) + @"""/></td>
    </tr>
    <tr>
    <td>Search Limit (required): </td>
    <td><input id='searchlimit' type=""text"" name=""searchlimit"" size=""10"" value=""" + searchlimit + @"""/></td>
    </tr>
 
    <tr>
    <td>Format:</td>
    <td>
    <select name=""f"">
    <option value=""html"">HTML</option>
    <option value=""json"">JSON</option>	
    <option value=""pjson"">PJSON</option>	
    </select>
    </td>
    </tr>

    <tr>
    <td>Search Extent (optional): </td>
    <td><input id='searchextent' type=""text"" name=""searchextent"" size=""50"" value=""" + HttpUtility.HtmlEncode(searchextent) + @"""/></td>
    </tr>

    <tr>
    <td>Search Extent Coordinate Type:</td>
    <td>
    <select name=""searchextenttype"">
    <option value=""NZTM""" + (searchextenttype == "NZTM" ? " SELECTED " : "") + @">NZTM</option>
    <option value=""WGS84""" + (searchextenttype == "WGS84" ? " SELECTED " : "") + @">WGS84</option>	
    </select>
    </td>
    </tr>

    <tr>
    <td>Search Geotags (optional): </td>
    <td><input id='searchlimit' type=""text"" name=""searchgeotag"" size=""10"" value=""" + HttpUtility.HtmlEncode(searchgeotag) + @"""/></td>
    </tr>


    <tr><td colspan=""2"" align=""left""><input type=""submit"" value=""Search"" /></td></tr>
    </table>
    </form>
    </div>");
        }

        /// <summary>
        /// Renders one table row per result with each field labelled inline. Text fields are
        /// HTML-encoded, and numbers use ToString with the current culture.
        /// </summary>
        private void GenerateHtml(HttpContext context, String searchterm, String searchclass, int searchlimit, String searchextent, String searchextenttype, String searchgeotag)
        {

            List<SearchResult> searchResult;
            searchResult = getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);
            StringBuilder sb = new StringBuilder();

            foreach (SearchResult result in searchResult)
            {
                sb.Append("<tr>");
                sb.Append("<td>outSR:").Append(result.value.outSR.ToString()).Append("</td>");
                sb.Append("<td>x:").Append(result.value.x.ToString()).Append("</td>");
                sb.Append("<td>y:").Append(result.value.y.ToString()).Append("</td>");
                sb.Append("<td>longitude:").Append(result.value.longitude.ToString()).Append("</td>");
                sb.Append("<td>latitude:").Append(result.value.latitude.ToString()).Append("</td>");
                sb.Append("<td>searchkey:").Append(HttpUtility.HtmlEncode(result.value.searchkey.ToString())).Append("</td>");
                sb.Append("<td>searchclass:").Append(HttpUtility.HtmlEncode(result.value.searchclass.ToString())).Append("</td>");
                sb.Append("<td>searchtext:").Append(HttpUtility.HtmlEncode(result.label.ToString())).Append("</td>");
                sb.Append("<td>keydescription:").Append(HttpUtility.HtmlEncode(result.value.keydescription.ToString())).Append("</td>");
                sb.Append("</tr>");
            }

            context.Response.Write("<table class='bckgrnd'><tr><td># results:</td></tr>" + sb.ToString() + "</table>");
        }

        private static void GenerateHtmlFooter(HttpContext context)
        {
            context.Response.Write("</body></html>");
        }

        /// <summary>
        /// DataContractJsonSerializer writes only [DataMember] properties, so each result appears
        /// as label plus a nested value object. Nothing is cleared first, so no output may precede
        /// this.
        /// </summary>
        private void GenerateJson(HttpContext context, String searchterm, String searchclass, int searchlimit, String searchextent, String searchextenttype, String searchgeotag)
        {

            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;
            List<SearchResult> searchResult = getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<SearchResult>));
            ser.WriteObject(context.Response.OutputStream, searchResult);

        }

        private void GenerateJsonP(HttpContext context, String searchterm, String searchclass, int searchlimit, String searchextent, String searchextenttype, String searchgeotag)
        {
            // The callback is checked before the response is touched. A name such as a(b) throws
            // ArgumentException, which the catch in ProcessRequest reports as a JSON error.
            string strCallback = context.Request.QueryString["callback"];
            if (!IsValidCallbackName(strCallback))
                throw new ArgumentException("Invalid callback name");
            // Headers, content and caching are reset so the wrapped payload is the whole response.
            context.Response.ClearHeaders();
            context.Response.ClearContent();
            context.Response.Clear();
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            context.Response.ContentType = "application/json";
            context.Response.ContentEncoding = Encoding.UTF8;

            List<SearchResult> searchResults = getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype, searchgeotag);

            JavaScriptSerializer s = new JavaScriptSerializer();
            // The shape differs from f=json. With callback cb the output is
            // cb({"searchResults":[...]}), built with JavaScriptSerializer rather than the
            // data-contract serializer.
            context.Response.Write(strCallback + "({\"searchResults\":" + s.Serialize(searchResults.ToArray()) + "})");



        }

        /// <summary>
        /// Accepts only letters, digits, underscore, dollar and dot, so jQuery123.cb passes and
        /// a(b) fails. Char.IsLetterOrDigit also admits non-ASCII letters. A null or empty callback
        /// is accepted.
        /// </summary>
        private static bool IsValidCallbackName(string callback)
        {
            if (String.IsNullOrEmpty(callback))
                return true;
            foreach (char c in callback)
            {
                if (!(Char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.'))
                    return false;
            }
            return true;
        }

    }

}
