/*
 * Drives the administrator's user pages and own-password page on the running site through Browser.
 * Each test signs in as the administrator and makes its own users with NewUser, whose random names
 * keep the tests apart. It then checks the exact text or JSON each endpoint answers. Effects on
 * credentials are checked by signing in with a fresh Browser, which has no session cookie.
 */
using Xunit;

namespace zenridex.Tests;

public class AccountTests
{
    /// <summary>
    /// Both answers are compared as whole HTML strings, so any change to their markup breaks these
    /// tests.
    /// </summary>
    const string Green = "<span style=\"color:green\">password changed successfully</span>";
    const string Red = "<span style=\"color:red\">failed, please check old password</span>";

    [Fact]
    public async Task Administrator_changes_own_password()
    {
        var admin = await Browser.Admin();
        Assert.Contains("oldpassword", await admin.Page("Admin/ChangePassword"));
        Assert.Equal(Red, (await admin.Post("Admin/SaveChangePassword", "oldpassword", "Wrong123", "newpassword", "Other123")).GetString());
        Assert.Equal(Green, (await admin.Post("Admin/SaveChangePassword", "oldpassword", Browser.AdminPassword, "newpassword", "Other123")).GetString());
        Assert.Equal("admin", await new Browser().SignInUrl("admin", "Other123"));
        // Restores AdminPassword, which Browser.Admin signs in with; the tests run one at a time,
        // so no other test sees the changed password.
        Assert.Equal(Green, (await admin.Post("Admin/SaveChangePassword", "oldpassword", "Other123", "newpassword", Browser.AdminPassword)).GetString());
    }

    [Fact]
    public async Task User_list_searches_by_each_field_sorts_and_pages()
    {
        var admin = await Browser.Admin();
        Assert.Contains("s_addr", await admin.Page("Admin/ListUserprofiles"));
        // Both users' names carry these eight hex characters, so a lastname search on the tag
        // alone is expected to find exactly these two users.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var first = await admin.NewUser(firstname: "Zed" + tag, lastname: "Lee" + tag);
        var second = await admin.NewUser(firstname: "Amy" + tag, lastname: "Lee" + tag);
        // Each keyword is all or part of a field NewUser filled in, such as phone "555-"+name and
        // address "1 "+name+" St", so the search is expected to match substrings.
        foreach (var (field, keyword) in new[] { ("s_username", first), ("s_firstname", "Zed" + tag), ("s_lastname", "Lee" + tag),
            ("s_phone", "555-" + first), ("s_addr", first + " St") })
            Assert.Equal(first, (await admin.Users("field", field, "keyword", keyword))[0].GetProperty("username").GetString());
        var both = await admin.Users("field", "s_lastname", "keyword", tag);
        // With no sort given, the expected order is creation order.
        Assert.Equal(new[] { first, second }, both.EnumerateArray().Select(r => r.GetProperty("username").GetString()));
        var sorted = await admin.Users("field", "s_lastname", "keyword", tag, "sort", "firstname", "order", "asc");
        Assert.Equal(second, sorted[0].GetProperty("username").GetString());
        // Sorting UserName descending with one row a page puts the smaller name on page 2: for ua…
        // and ub… the order is ub…, ua…, so page 2 holds ua…, the Min. Total still counts both
        // matches.
        var page = await admin.Post("Admin/GetUserprofiles", "field", "s_lastname", "keyword", tag, "sort", "UserName", "order", "desc", "rows", "1", "page", "2");
        Assert.Equal(2, page.GetProperty("total").GetInt32());
        Assert.Equal(new[] { first, second }.Min(), page.GetProperty("rows")[0].GetProperty("username").GetString());
    }

    [Fact]
    public async Task Administrator_creates_a_user_once()
    {
        var admin = await Browser.Admin();
        var name = await admin.NewUser();
        Assert.True((await admin.Post("Admin/IfUserprofileExist", "username", name)).GetBoolean());
        Assert.False((await admin.Post("Admin/IfUserprofileExist", "username", name + "x")).GetBoolean());
        // Unlike the answer from UpdateUserprofile, this message has no exclamation mark.
        Assert.Equal("Duplicated username detected", (await admin.Post("Admin/SaveUserProfile", "username", name, "password", "secret1")).GetString());
        // 'abc' breaks two rules, and both messages come back joined by a comma; the next check
        // shows that no user was created.
        Assert.Equal("Passwords must be at least 6 characters.,Passwords must have at least one digit ('0'-'9').",
            (await admin.Post("Admin/SaveUserProfile", "username", name + "x", "password", "abc")).GetString());
        Assert.False((await admin.Post("Admin/IfUserprofileExist", "username", name + "x")).GetBoolean());
    }

    [Fact]
    public async Task Administrator_renames_a_user_and_resets_the_password()
    {
        var admin = await Browser.Admin();
        var name = await admin.NewUser();
        var other = await admin.NewUser();
        var id = await admin.ProfileId(name);
        var profile = await admin.Post("Admin/GetUserprofileById", "id", id.ToString());
        Assert.Equal(name, profile.GetProperty("UserName").GetString());
        // Builds the full edit form for the same id; only username, the ischange flag and the new
        // password vary between calls.
        string[] Edit(string username, string ischange, string newpassword = "fresh22") => ["id", id.ToString(), "username", username, "email", "new@example.com", "firstname", "Bo",
            "lastname", "Ray", "phone", "1", "address", "2 Road", "ischange", ischange, "newpassword", newpassword];
        Assert.Equal("Duplicated username detected!", (await admin.Post("Admin/UpdateUserprofile", Edit(other, "false"))).GetString());
        // 'freshly' is long enough but has no digit, so only the digit rule fails.
        Assert.Equal("Passwords must have at least one digit ('0'-'9').", (await admin.Post("Admin/UpdateUserprofile", Edit(name, "true", "freshly"))).GetString());
        Assert.Equal("ok", (await admin.Post("Admin/UpdateUserprofile", Edit(name + "2", "true"))).GetString());
        Assert.Equal("Bo", (await admin.Post("Admin/GetUserprofileById", "id", id.ToString())).GetProperty("firstname").GetString());
        await Browser.User(name + "2", "fresh22");
        Assert.Equal("The username or password you entered is incorrect.", await new Browser().SignInUrl(name, "secret1"));
    }

    [Fact]
    public async Task Administrator_deletes_a_user()
    {
        var admin = await Browser.Admin();
        var name = await admin.NewUser();
        Assert.Equal("ok", (await admin.Post("Admin/DelUserProfile", "id", (await admin.ProfileId(name)).ToString())).GetString());
        Assert.Equal(0, (await admin.Users("field", "s_username", "keyword", name)).GetArrayLength());
        // A deleted user gets the same message as a wrong password.
        Assert.Equal("The username or password you entered is incorrect.", await new Browser().SignInUrl(name, "secret1"));
    }
}
