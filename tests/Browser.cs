/*
 * Plays one visitor of the site for the tests. Each Browser owns one HttpClient with its own
 * cookie container, so each instance is a separate session. Redirects are not followed, so tests
 * can read where a redirect points. Post packs alternating names and values into a form for Send,
 * which parses the reply as JSON. SignIn, NewUser, Users and Import build the site's flows from
 * these calls. The assembly attribute runs tests one at a time, because they share the site, its
 * administrator password and its vehicle records.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zenridex.Tests;

// One visitor of the running site (ZENRIDEX_URL), with its own cookies.
public class Browser
{
    public const string AdminPassword = "Admin123";
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    {
        // ZENRIDEX_URL overrides the local default; it needs a trailing slash, since relative
        // paths resolve against it.
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("ZENRIDEX_URL") ?? "http://127.0.0.1:8080/")
    };

    public Task<HttpResponseMessage> Get(string path) => http.GetAsync(path);

    public async Task<string> Page(string path)
    {
        var response = await Get(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Gives null when the response has no Location header, as for a page served directly; tests
    /// use this to tell a served page from a redirect.
    /// </summary>
    public async Task<string> RedirectOf(string path) => (await Get(path)).Headers.Location?.OriginalString;

    public Task<JsonElement> Post(string path, params string[] pairs)
    {
        var form = new List<KeyValuePair<string, string>>();
        // Reads the pairs two at a time, so ("id", "5", "rows", "1") gives id=5&rows=1; an odd
        // count throws on the last name.
        for (int i = 0; i < pairs.Length; i += 2) form.Add(new(pairs[i], pairs[i + 1]));
        return Send(path, new FormUrlEncodedContent(form));
    }

    public async Task<JsonElement> Send(string path, HttpContent content)
    {
        var response = await http.PostAsync(path, content);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body is read as JSON null, so an endpoint that answers nothing gives
        // JsonValueKind.Null instead of a parse error.
        return JsonDocument.Parse(text == "" ? "null" : text).RootElement;
    }

    // Fills the sign-in page's form as a person would, reading the captcha shown on it.
    public async Task<JsonElement> SignIn(string username, string password, string page = "Account/LogOn", string code = null)
    {
        var html = await Page(page);
        // A pattern that finds nothing yields an empty string, which is posted as is.
        string Field(string pattern) => Regex.Match(html, pattern).Groups[1].Value;
        return await Post(page, "username", username, "password", password, "remember", "false",
            "captchaid", Field("name=\"captchaid\" value=\"([^\"]*)\""), "instanceid", Field("name=\"instanceid\" value=\"([^\"]*)\""),
            "userinput", code ?? Field("id=\"code\">([^<]*)<"));
    }

    public async Task<string> SignInUrl(string username, string password, string page = "Account/LogOn")
    {
        var answer = await SignIn(username, password, page);
        // A success answer is an object carrying a url, and a failure is a bare message string;
        // either one comes back as text for comparison.
        return answer.ValueKind == JsonValueKind.Object ? answer.GetProperty("url").GetString() : answer.GetString();
    }

    public static async Task<Browser> Admin()
    {
        var admin = new Browser();
        Assert.Equal("admin", await admin.SignInUrl("admin", AdminPassword, "Account/AdminLogOn"));
        return admin;
    }

    public static async Task<Browser> User(string name, string password = "secret1")
    {
        var user = new Browser();
        Assert.Equal("user", await user.SignInUrl(name, password));
        return user;
    }

    // Adds a user through the administrator's form; the name is new each time.
    public async Task<string> NewUser(string password = "secret1", string firstname = "Ann", string lastname = "Lee")
    {
        // The name is u plus ten hex digits. Phone and address below are built from the name, so
        // searches on those fields can find it.
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var answer = await Post("Admin/SaveUserProfile", "username", name, "email", name + "@example.com", "password", password,
            "firstname", firstname, "lastname", lastname, "phone", "555-" + name, "address", "1 " + name + " St");
        Assert.Equal("ok", answer.GetString());
        return name;
    }

    public async Task<JsonElement> Users(params string[] pairs) => (await Post("Admin/GetUserprofiles", pairs)).GetProperty("rows");

    public async Task<int> ProfileId(string username) => (await Users("field", "s_username", "keyword", username))[0].GetProperty("id").GetInt32();

    public async Task<JsonElement> Upload(string name, byte[] data)
    {
        var content = new MultipartFormDataContent { { new ByteArrayContent(data), "FileData", name } };
        return await Send("Upload/UploadFile", content);
    }

    // Uploads and imports tests/vehicles.csv.
    public async Task<string> Import()
    {
        // Reads vehicles.csv from the working directory. The returned path is where the upload was
        // stored, which VehicleTests checks is gone after the import.
        var uploaded = await Upload("vehicles.csv", File.ReadAllBytes("vehicles.csv"));
        var path = uploaded.GetProperty("path").GetString();
        var done = await Post("Admin/DoImportData", "filename", "vehicles.csv", "filepath", path);
        Assert.Equal("ok", done.GetProperty("r").GetString());
        return path;
    }
}
