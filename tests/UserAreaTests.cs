/*
 * Exercises the ordinary user's area: its home page, the user's own password and profile, and the
 * vehicle list and detail pages. Each test has the administrator create a fresh user. The vehicle
 * tests first import tests/vehicles.csv through the administrator, so the records are known. A
 * final sign-in with a new Browser confirms what a change did to the credentials.
 */
using Xunit;

namespace zenridex.Tests;

public class UserAreaTests
{
    [Fact]
    public async Task User_home_links_to_the_user_pages()
    {
        var user = await Browser.User(await (await Browser.Admin()).NewUser());
        var home = await user.Page("User/Index");
        Assert.Contains("/User/MyProfile", home);
        Assert.Contains("/Account/LogOff", home);
    }

    [Fact]
    public async Task User_changes_own_password()
    {
        var name = await (await Browser.Admin()).NewUser();
        var user = await Browser.User(name);
        Assert.Contains("oldpassword", await user.Page("User/ChangePassword"));
        // Only part of each answer is checked here, unlike the administrator's password test,
        // which compares whole HTML strings.
        Assert.Contains("failed", (await user.Post("User/SaveChangePassword", "oldpassword", "Wrong123", "newpassword", "next123")).GetString());
        Assert.Contains("successfully", (await user.Post("User/SaveChangePassword", "oldpassword", "secret1", "newpassword", "next123")).GetString());
        await Browser.User(name, "next123");
    }

    [Fact]
    public async Task User_updates_own_profile_and_email()
    {
        var name = await (await Browser.Admin()).NewUser();
        var user = await Browser.User(name);
        Assert.Contains("GetMyProfile", await user.Page("User/MyProfile"));
        // Ann is NewUser's default first name.
        Assert.Equal("Ann", (await user.Post("User/GetMyProfile")).GetProperty("firstname").GetString());
        Assert.Equal("ok", (await user.Post("User/UpdateMyProfile", "firstname", "Eve", "lastname", "Moe", "email", "eve@example.com",
            "phone", "77", "address", "3 Lane")).GetString());
        var profile = await user.Post("User/GetMyProfile");
        Assert.Equal("Eve", profile.GetProperty("firstname").GetString());
        Assert.Equal("eve@example.com", profile.GetProperty("email").GetString());
        // The profile update leaves the password secret1 working.
        await Browser.User(name);
    }

    [Fact]
    public async Task User_lists_one_line_a_vehicle_and_an_exact_vin_opens_it()
    {
        var admin = await Browser.Admin();
        await admin.Import();
        var user = await Browser.User(await admin.NewUser());
        var list = await user.Post("User/GetVehRecords", "sort", "vin", "order", "asc");
        // The imported records hold three vehicles, and this list gives one row for each. Sorted
        // by VIN ascending, the first row is 1FTEW1EP5JKA00001.
        Assert.Equal(3, list.GetProperty("total").GetInt32());
        var first = list.GetProperty("rows")[0];
        Assert.Equal("Cloth Seats", first.GetProperty("option_name").GetString());
        // A partial VIN matches by substring, and here it matches only 2HGFC2F59JH000002.
        var partial = await user.Post("User/GetVehRecords", "field", "s_vin", "keyword", "JH0");
        Assert.Equal("2HGFC2F59JH000002", partial.GetProperty("rows")[0].GetProperty("vin").GetString());
        Assert.Contains("JH0", await user.Page("User/ListVehData?field=s_vin&keyword=JH0"));
        // A full VIN redirects straight to that vehicle's record, whose id is the first row's id.
        // Concatenating the JsonElement uses its raw text.
        Assert.Equal("/User/VehRecord/" + first.GetProperty("id"), await user.RedirectOf("User/ListVehData?field=s_vin&keyword=1FTEW1EP5JKA00001"));
    }

    [Fact]
    public async Task User_sees_a_vehicle_with_its_standard_and_optional_options()
    {
        var admin = await Browser.Admin();
        await admin.Import();
        var user = await Browser.User(await admin.NewUser());
        var page = System.Text.RegularExpressions.Regex.Replace(
            await user.Page((await user.RedirectOf("User/ListVehData?field=s_vin&keyword=1FTEW1EP5JKA00001"))[1..]), @">\s+<", "><");
        Assert.Contains("<ul id=\"standard\"><li>Air Conditioning</li><li>Cloth Seats</li></ul>", page);
        Assert.Contains("<ul id=\"optional\"><li>Tow Package</li></ul>", page);
    }
}
