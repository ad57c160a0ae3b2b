/*
 * Serves an HTTP search endpoint. It reads search parameters from the query string, runs a
 * configured SQL Server stored procedure, and returns the matches in one of three forms: an HTML
 * page with a test form, a bare JSON array, or a JSONP call. ProcessRequest parses the parameters
 * into instance fields, then picks one output path from the f parameter. Each of the three output
 * paths gets its rows from getSearchResults. Errors from either phase go to WriteError, which in
 * JSON modes replaces the whole response and ends it. Successful responses are marked publicly
 * cacheable for 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Configuration;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Maps.Search.DataModel;

namespace Maps.GISmo3.ViewerServices {
    public class Search : IHttpHandler {

        /// <summary>
        /// Per-request inputs copied from the query string; a missing parameter leaves its field
        /// null, or 0 for searchlimit.
        /// </summary>
        private string searchterm;
        private string searchclass;
        private int searchlimit;
        private string searchextent;
        private string searchextenttype;

    public void ProcessRequest(HttpContext context) {
      // Format defaults to HTML. The f value is lower-cased, so JSON and json both match, and any
      // value other than json or pjson falls through to HTML.
      string searchResultFormat = "html";
      bool isJson = false;
      bool isJsonP = false;
        bool errorFound = false;

      try
      {
          if (context.Request.QueryString["f"] != null) {
              searchResultFormat = context.Request.QueryString["f"].ToLower();
              if (searchResultFormat == "json") {
                  isJson = true;
                  isJsonP = false;
              }
              if (searchResultFormat == "pjson") {
                  isJson = true;
                  isJsonP = true;
              }
          }
          if (context.Request.QueryString["searchterm"] != null) {
              searchterm = context.Request.QueryString["searchterm"];
          }
          if (context.Request.QueryString["searchclass"] != null)
          {
              searchclass = context.Request.QueryString["searchclass"];
          }
          if (context.Request.QueryString["searchlimit"] != null)
          {
              // A non-numeric or out-of-range value makes Int32.Parse throw and skips the
              // parameters after it. In HTML mode the error text is written and rendering
              // continues with whatever was already parsed.
              searchlimit = Int32.Parse(context.Request.QueryString["searchlimit"]);
          }
          if (context.Request.QueryString["searchextent"] != null)
          {
              searchextent = context.Request.QueryString["searchextent"];
          }
          if (context.Request.QueryString["searchextenttype"] != null)
          {
              searchextenttype = context.Request.QueryString["searchextenttype"];
          }

      } catch (Exception ex) {
          WriteError(context, ex.Message, isJson);
          errorFound = true;
      }
        // Exactly one body generator runs: f=json gives GenerateJson, f=pjson gives GenerateJsonP,
        // and anything else gives the form header followed by the HTML results table.
        try {
            if (!isJson) {
                GenerateHtmlHeader(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype);
            }

            if (isJson && !isJsonP) {
                GenerateJson(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype);
            }

            if (isJson) {
                if (isJsonP) {
                    GenerateJsonP(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype);
                }
            }

            if (!isJson && !isJsonP) {
                GenerateHtml(context, searchterm, searchclass, searchlimit, searchextent, searchextenttype);
            }
        } catch (Exception ex) {
            WriteError(context, ex.Message, isJson);
            errorFound = true;
            if (isJson) {
                WriteError(context, "Unable to search: Parameters are null", isJson);
                errorFound = true;
            }
        }

        // The footer closes the body and html tags opened by GenerateHtmlHeader, so it is written
        // in HTML mode even after an error.
        if (!isJson) {
            GenerateHtmlFooter(context);
        }
        // Caching headers are set only when neither try block caught an exception, so error output
        // is not cached publicly for 15 minutes.
        if (!errorFound) {
            context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(15));
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Cache.SetMaxAge(TimeSpan.FromMinutes(15.0));
        }
    }

    /// <summary>
    /// Returning false makes ASP.NET create a new handler instance for each request, which the
    /// per-request fields above rely on.
    /// </summary>
    public bool IsReusable {
      get {
        return false;
      }
    }

    /// <summary>
    /// Runs the stored procedure named by the ViewerSettings.SearchProcedure app setting on the
    /// ViewerSettings connection, passing all five inputs as typed parameters. Each row is mapped
    /// into a SearchResult and the list is sorted by label. A null searchterm returns an empty list
    /// without touching the database, whereas a query that returns no rows yields one placeholder
    /// entry.
    /// </summary>
    private List<SearchResult> getSearchResults(String searchterm, string searchclass, int searchlimit, String searchextent, String searchextenttype) {

        List<SearchResult> results = new List<SearchResult>();

        if (searchterm == null) {
            return results;
        }

        string connectionString = ConfigurationManager.ConnectionStrings["ViewerSettings"].ConnectionString;
        SqlConnection connection = new SqlConnection(connectionString);
        string searchProcedureName = ConfigurationManager.AppSettings["ViewerSettings.SearchProcedure"];
        SqlCommand command = new SqlCommand(searchProcedureName, connection);
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add("@searchlimit", SqlDbType.Int).Value = searchlimit;
        command.Parameters.Add("@searchterm", SqlDbType.VarChar).Value = searchterm;
        command.Parameters.Add("@searchclass", SqlDbType.VarChar).Value = searchclass;
        command.Parameters.Add("@searchextent", SqlDbType.VarChar).Value = searchextent;
        command.Parameters.Add("@searchextenttype", SqlDbType.VarChar).Value = searchextenttype;
        SqlDataReader reader = null;
        try {
            connection.Open();
            reader = command.ExecuteReader();

            while (reader.Read()) {
                // Rows are read by ordinal: 0 searchkey, 1 searchclass, 4 label, 5 keydescription,
                // 6 x, 7 y, 8 outSR, 9 longitude, 10 latitude; columns 2 and 3 are not read. A
                // NULL in any of these columns makes the typed getter throw.
                var detail = new SearchResultDetail { searchkey = reader.GetString(0), searchclass = reader.GetString(1), keydescription = reader.GetString(5), x = reader.GetDouble(6), y = reader.GetDouble(7), outSR = reader.GetInt32(8), longitude = reader.GetDouble(9), latitude = reader.GetDouble(10) };
                var result = new SearchResult { label = reader.GetString(4), value = detail };
                results.Add(result);
            }

            // Order comes from this sort, using the default string comparer on label, not from the
            // row order the procedure returns.
            results = results.OrderBy(o => o.label).ToList();

            // The placeholder is added after sorting, so it is the only entry. Its outSR is 0
            // rather than the constructor default, and longitude and latitude stay 0.
            if (results.Count == 0) {
                var detail = new SearchResultDetail { searchkey = "No Matching Results", searchclass = "", keydescription = "No Matching Results", x = 0, y = 0, outSR = 0 };
                var result = new SearchResult { label = "", value = detail };
                results.Add(result);
            }
        }
        catch (Exception ex) {
            throw ex;
        }
        finally {
            // Always close the reader and connection.
            if (reader != null) {
                reader.Close();
            }
            connection.Close();
        }
        return results;
    }
    


    /// <summary>
    /// In JSON modes, this discards anything already buffered, writes an object of the form
    /// {"error":{"code":500,"message":...}} and ends the response, so later writes in
    /// ProcessRequest do not reach the client; the HTTP status itself is not changed. In HTML mode,
    /// it appends an HTML-encoded message to the page being built.
    /// </summary>
    private static void WriteError(HttpContext context, string error, bool isJson) {
      if (isJson) {
        context.Response.Clear();
        // Serializing a string yields a quoted, escaped JSON string literal; a null error becomes
        // an empty message first.
        context.Response.Write("{\"error\":{\"code\":500,\"message\":" + new JavaScriptSerializer().Serialize(error ?? "") + "}}");
        context.Response.End();
        return;
      }
      context.Response.Write("Unable to search: " + HttpUtility.HtmlEncode(error));
    }

    /// <summary>
    /// Accepts a JavaScript-style identifier or a dotted path of them, such as cb, $jq_1 or
    /// app.handlers.done; anything with brackets, spaces or parentheses fails.
    /// </summary>
    private static readonly Regex CallbackNamePattern = new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");

    /// <summary>
    /// Null or empty counts as valid, so a request without a callback parameter passes this check.
    /// </summary>
    private static bool IsValidCallbackName(string callback) {
      return string.IsNullOrEmpty(callback) || CallbackNamePattern.IsMatch(callback);
    }

    /// <summary>
    /// Writes the opening HTML, the styles and a form that resubmits to the current URL with the
    /// current values pre-filled and attribute-encoded. The defaults of 20 and NZTM apply only to
    /// what the form displays. The caller's searchlimit and searchextenttype are not changed, so a
    /// request without searchlimit still queries with 0.
    /// </summary>
    private static void GenerateHtmlHeader(HttpContext context, string searchterm, string searchclass, int searchlimit, string searchextent, string searchextenttype) {

        if (searchlimit.Equals(0)) {
            searchlimit = 20;
        }

        if (searchextenttype == null) {
            searchextenttype = "NZTM";
        }

      context.Response.ContentType = "text/html";
      context.Response.Write(
        @"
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
	<td><input id='searchterm' type=""text"" name=""searchterm"" size=""50"" value=""" + HttpUtility.HtmlAttributeEncode(searchterm) + @"""/></td>
	</tr>
	<tr>
	<td>Search Class (optional): </td>
	<td><input id='searchclass' type=""text"" name=""searchclass"" size=""50"" value=""" + HttpUtility.HtmlAttributeEncode(searchclass) + @"""/></td>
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
	<td><input id='searchextent' type=""text"" name=""searchextent"" size=""50"" value=""" + HttpUtility.HtmlAttributeEncode(searchextent) + @"""/></td>
	</tr>

	<tr>
	<td>Serach Extent Coordinate Type:</td>
	<td>
	<select name=""searchextenttype"">
	<option value=""NZTM""" + (searchextenttype == "NZTM" ? " SELECTED " : "") + @">NZTM</option>
	<option value=""WGS84""" + (searchextenttype == "WGS84" ? " SELECTED " : "") + @">WGS84</option>	
	</select>
	</td>
	</tr>

	<tr><td colspan=""2"" align=""left""><input type=""submit"" value=""Search"" /></td></tr>
	</table>
	</form>
	</div>");
    }

    /// <summary>
    /// Builds one table row per result, labelling each cell with its field name. String fields are
    /// HTML-encoded, and numbers use ToString with the current culture. With no matches this shows
    /// the placeholder row from getSearchResults; with a null searchterm the table has only its
    /// heading row.
    /// </summary>
    private void GenerateHtml(HttpContext context,  string searchterm, string searchclass, int searchlimit, string searchextent, string searchextenttype) {
        List<SearchResult> results = getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype);
        var resultsTable = new StringBuilder();
        foreach (SearchResult result in results) {
            resultsTable.Append("<tr>");
            resultsTable.Append("<td>outSR:").Append(result.value.outSR.ToString()).Append("</td>");
            resultsTable.Append("<td>x:").Append(result.value.x.ToString()).Append("</td>");
            resultsTable.Append("<td>y:").Append(result.value.y.ToString()).Append("</td>");
            resultsTable.Append("<td>longitude:").Append(result.value.longitude.ToString()).Append("</td>");
            resultsTable.Append("<td>latitude:").Append(result.value.latitude.ToString()).Append("</td>");
            resultsTable.Append("<td>searchkey:").Append(HttpUtility.HtmlEncode(result.value.searchkey.ToString())).Append("</td>");
            resultsTable.Append("<td>searchclass:").Append(HttpUtility.HtmlEncode(result.value.searchclass.ToString())).Append("</td>");
            resultsTable.Append("<td>searchtext:").Append(HttpUtility.HtmlEncode(result.label.ToString())).Append("</td>");
            resultsTable.Append("<td>keydescription:").Append(HttpUtility.HtmlEncode(result.value.keydescription.ToString())).Append("</td>");
            resultsTable.Append("</tr>");
        }
        context.Response.Write("<table class='bckgrnd'><tr><td># results:</td></tr>" + resultsTable + "</table>");
    }

    private static void GenerateHtmlFooter(HttpContext context) {
      context.Response.Write("</body></html>");
    }

    /// <summary>
    /// Streams the list straight to the output as a bare JSON array of {label, value} objects,
    /// using the DataContract names from SearchResult.
    /// </summary>
    private void GenerateJson(HttpContext context,  string searchterm, string searchclass, int searchlimit, string searchextent, string searchextenttype) {
        context.Response.ContentType = "application/json";
        context.Response.ContentEncoding = Encoding.UTF8;
        var json = new DataContractJsonSerializer(typeof(List<SearchResult>));
        json.WriteObject(context.Response.OutputStream, getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype));
    }

    /// <summary>
    /// Unlike GenerateJson, this wraps the array in an object under searchResults and passes it to
    /// the caller-named function, for example cb({"searchResults":[...]}). An invalid callback name
    /// throws before any output is cleared, and ProcessRequest reports it through WriteError.
    /// </summary>
    private void GenerateJsonP(HttpContext context, string searchterm, string searchclass, int searchlimit, string searchextent, string searchextenttype) {
        string jsonpcallback = context.Request.QueryString["callback"];
        if (!IsValidCallbackName(jsonpcallback)) {
            throw new ArgumentException("Invalid callback name");
        }
        // Clears headers and any buffered output before writing the wrapped payload, and marks
        // this response as not cacheable.
        context.Response.ClearHeaders();
        context.Response.ClearContent();
        context.Response.Clear();
        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        context.Response.ContentType = "application/json";
        context.Response.ContentEncoding = Encoding.UTF8;

        var jss = new JavaScriptSerializer();
        context.Response.Write(jsonpcallback + "({\"searchResults\":" + jss.Serialize(getSearchResults(searchterm, searchclass, searchlimit, searchextent, searchextenttype).ToArray()) + "})");
    }
  }
}
