using System.Text.Json;
using Xunit;

// Each test goes through nginx, fastcgi-mono-server4 and a handler to the procedure in PostgreSQL,
// through the SQL Server stand-in, over the sample places of db/schema.sql.
public class SearchTests
{
    const string A = "/Internet/ViewerWebServices/Search.ashx";
    const string B = "/GISmo3/ViewerServices/Search.ashx";
    static readonly HttpClient Client = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("SEARCH_URL") ?? "http://127.0.0.1:8080") };

    static async Task<(HttpResponseMessage Response, string Body)> Get(string service, string query)
    {
        // The query string is appended exactly as given, with no encoding, and an empty query
        // still sends a bare trailing "?".
        var response = await Client.GetAsync(service + "?" + query);
        return (response, await response.Content.ReadAsStringAsync());
    }

    static async Task<string[]> Labels(string service, string query)
    {
        var (_, body) = await Get(service, "f=json&" + query);
        // EnumerateArray throws when the root is not an array, so an error object such as
        // {"error":...} fails the calling test here, before its own assertion runs.
        return JsonDocument.Parse(body).RootElement.EnumerateArray().Select(r => r.GetProperty("label").GetString()).ToArray();
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task NoParametersGiveTheFormAndAnEmptyTable(string service)
    {
        var (_, body) = await Get(service, "");
        // With no parameters the form shows its defaults, a limit of 20 with NZTM selected, and
        // the results table holds only its header row.
        Assert.Contains("name=\"searchlimit\" size=\"10\" value=\"20\"", body);
        Assert.Contains("<option value=\"NZTM\" SELECTED >", body);
        Assert.Contains("<table class='bckgrnd'><tr><td># results:</td></tr></table>", body);
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task HtmlSearchEchoesTheInputAndTablesTheRowsByLabel(string service)
    {
        var (_, body) = await Get(service, "searchterm=WELLINGTON&searchlimit=10");
        Assert.Contains("name=\"searchterm\" size=\"50\" value=\"WELLINGTON\"", body);
        Assert.Contains("<td>outSR:2193</td><td>x:1748735.6</td><td>y:5427916.5</td><td>longitude:174.7762</td><td>latitude:-41.2865</td>"
            + "<td>searchkey:LOC-WLG</td><td>searchclass:locality</td><td>searchtext:Wellington Central</td><td>keydescription:Locality: Wellington Central</td>", body);
        // IndexOf gives -1 for a missing row, so botanic > 0 also checks that the row is present.
        // The chain then checks the order by search text: Botanic Garden, then Central, then
        // Railway Station.
        var botanic = body.IndexOf("searchtext:Wellington Botanic Garden");
        var station = body.IndexOf("searchtext:Wellington Railway Station");
        Assert.True(botanic > 0 && botanic < body.IndexOf("searchtext:Wellington Central") && body.IndexOf("searchtext:Wellington Central") < station);

        (_, body) = await Get(service, "searchterm=Tauranga&searchlimit=10");
        // Splitting on the row prefix and skipping the text before the first row counts the rows.
        // There must be exactly one, the no-match placeholder row.
        Assert.Single(body.Split("<tr><td>outSR:").Skip(1));
        Assert.Contains("<td>searchkey:No Matching Results</td>", body);
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task JsonSearchIsABareArrayOfLabelAndValue(string service)
    {
        var (_, body) = await Get(service, "f=json&searchterm=railway&searchlimit=10");
        var results = JsonDocument.Parse(body).RootElement;
        Assert.Equal(new[] { "Dunedin Railway Station", "Wellington Railway Station" }, results.EnumerateArray().Select(r => r.GetProperty("label").GetString()));
        var value = results[1].GetProperty("value");
        Assert.Equal(2193, value.GetProperty("outSR").GetInt32());
        // Doubles are compared exactly, so the service's serialized numbers must parse back to
        // exactly these literals.
        Assert.Equal(1749129.7, value.GetProperty("x").GetDouble());
        Assert.Equal(5428752.5, value.GetProperty("y").GetDouble());
        Assert.Equal(174.7807, value.GetProperty("longitude").GetDouble());
        Assert.Equal(-41.2789, value.GetProperty("latitude").GetDouble());
        Assert.Equal("LMK-WLGSTN", value.GetProperty("searchkey").GetString());
        Assert.Equal("landmark", value.GetProperty("searchclass").GetString());
        Assert.Equal("Landmark: Bunny Street, Pipitea", value.GetProperty("keydescription").GetString());
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task JsonpWrapsTheResultsInTheCallbackAndRefusesABadOne(string service)
    {
        var (_, body) = await Get(service, "f=pjson&callback=app.cb&searchterm=railway&searchlimit=10");
        Assert.StartsWith("app.cb({\"searchResults\":[", body);
        Assert.EndsWith("})", body);
        // The range drops the "app.cb(" prefix and the final ")", which leaves the JSON object
        // that holds searchResults.
        var results = JsonDocument.Parse(body["app.cb(".Length..^1]).RootElement.GetProperty("searchResults");
        Assert.Equal("LMK-DUDSTN", results[0].GetProperty("value").GetProperty("searchkey").GetString());

        (_, body) = await Get(service, "f=pjson&callback=cb()&searchterm=railway&searchlimit=10");
        // A callback name containing characters such as parentheses is refused with a JSON error
        // body instead of being wrapped.
        Assert.Equal("{\"error\":{\"code\":500,\"message\":\"Invalid callback name\"}}", body);
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task FiltersNarrowTheRows(string service)
    {
        Assert.Equal(3, (await Labels(service, "searchterm=wellington&searchlimit=10")).Length);
        Assert.Equal(new[] { "Wellington Botanic Garden", "Wellington Railway Station" }, await Labels(service, "searchterm=wellington&searchlimit=10&searchclass=landmark"));
        // An empty searchclass behaves like none, so all three Wellington rows come back.
        Assert.Equal(new[] { "Wellington Botanic Garden", "Wellington Central", "Wellington Railway Station" }, await Labels(service, "searchterm=wellington&searchlimit=10&searchclass="));
        Assert.Single(await Labels(service, "searchterm=wellington&searchlimit=1"));
        // Two boxes covering the same area, one in NZTM metres and one in WGS84 degrees, must both
        // drop the Botanic Garden and keep the other two rows.
        Assert.Equal(new[] { "Wellington Central", "Wellington Railway Station" }, await Labels(service, "searchterm=wellington&searchlimit=10&searchextent=1748500,5427000,1750000,5429000&searchextenttype=NZTM"));
        Assert.Equal(new[] { "Wellington Central", "Wellington Railway Station" }, await Labels(service, "searchterm=wellington&searchlimit=10&searchextent=174.77,-41.3,174.8,-41.2&searchextenttype=WGS84"));
    }

    [Fact]
    public async Task GeotagNarrowsTheRowsOfA()
    {
        Assert.Equal(new[] { "Wellington Botanic Garden" }, await Labels(A, "searchterm=wellington&searchlimit=10&searchgeotag=park"));
    }

    [Theory]
    [InlineData(A)]
    [InlineData(B)]
    public async Task ErrorsComeInTheAskedFormat(string service)
    {
        var (_, body) = await Get(service, "searchterm=wellington&searchlimit=x");
        // A non-numeric limit gives the .NET parse message, and the HTML page still renders the
        // form alongside it.
        Assert.Contains("Unable to search: Input string was not in a correct format.", body);
        Assert.Contains("<form name=\"lform\">", body);
        (_, body) = await Get(service, "f=json&searchterm=wellington&searchlimit=x");
        Assert.Equal("{\"error\":{\"code\":500,\"message\":\"Input string was not in a correct format.\"}}", body);

        // A failing database: the procedure cannot read the extent.
        (_, body) = await Get(service, "searchterm=wellington&searchlimit=10&searchextent=a,b,c,d");
        // Only the start of the PostgreSQL message text is matched.
        Assert.Contains("Unable to search: invalid input syntax for type double precision", body);
        (_, body) = await Get(service, "f=json&searchterm=wellington&searchlimit=10&searchextent=a,b,c,d");
        Assert.StartsWith("{\"error\":{\"code\":500,\"message\":\"invalid input syntax for type double precision", body);
    }

    [Fact]
    public async Task BCachesSuccessfulAnswersPubliclyButNotJsonp()
    {
        var (response, _) = await Get(B, "f=json&searchterm=railway&searchlimit=10");
        Assert.True(response.Headers.CacheControl.Public);
        Assert.Equal(TimeSpan.FromMinutes(15), response.Headers.CacheControl.MaxAge);
        (response, _) = await Get(B, "f=pjson&callback=cb&searchterm=railway&searchlimit=10");
        Assert.True(response.Headers.CacheControl.NoCache);
        (response, _) = await Get(B, "searchterm=railway&searchlimit=x");
        // CacheControl must be present on an error answer, because a missing header would throw
        // here instead of failing the assertion.
        Assert.False(response.Headers.CacheControl.Public);
    }
}
