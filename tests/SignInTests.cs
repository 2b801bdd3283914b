/*
 * Checks sign-in, sign-out and access rules from outside the site, using fresh Browser instances
 * so that sessions don't carry over. Failures come back as message strings from SignInUrl. Access
 * is judged by RedirectOf: a redirect to /Account/LogOn means refused, and no redirect means
 * served. Tests that need an ordinary account create one through the administrator, so lockouts
 * touch no shared account.
 */
using Xunit;

namespace zenridex.Tests;

public class SignInTests
{
    [Fact]
    public async Task Start_page_sends_to_sign_in_and_home_pages_show_their_message()
    {
        var visitor = new Browser();
        // The empty path is the site root.
        Assert.Equal("/Account/LogOn", await visitor.RedirectOf(""));
        Assert.Contains("Your application description page.", await visitor.Page("Home/About"));
        Assert.Contains("Your contact page.", await visitor.Page("Home/Contact"));
    }

    [Fact]
    public async Task User_signs_in_to_the_user_area()
    {
        var name = await (await Browser.Admin()).NewUser();
        var user = await Browser.User(name);
        Assert.Contains(name, await user.Page("user"));
    }

    [Fact]
    public async Task Administrator_signs_in_on_either_page_and_a_user_on_the_admin_page()
    {
        var admin = await Browser.Admin();
        // Once the administrator is signed in, the admin area's address forwards to the vehicle
        // list.
        Assert.Equal("/Admin/ListVehData", await admin.RedirectOf("admin"));
        Assert.Equal("admin", await new Browser().SignInUrl("admin", Browser.AdminPassword));
        var name = await admin.NewUser();
        // Either sign-in page answers with the area of whoever signs in, so a user on the admin
        // page still gets user.
        Assert.Equal("user", await new Browser().SignInUrl(name, "secret1", "Account/AdminLogOn"));
    }

    [Fact]
    public async Task Sign_in_refuses_a_wrong_captcha_wrong_credentials_and_empty_fields()
    {
        var visitor = new Browser();
        // The two sign-in pages word a wrong captcha differently; each SignIn loads the page again
        // to get fresh captcha fields.
        Assert.Equal("Verify code is incorrect", (await visitor.SignIn("admin", Browser.AdminPassword, code: "nope")).GetString());
        Assert.Equal("Captcha is incorrect", (await visitor.SignIn("admin", Browser.AdminPassword, "Account/AdminLogOn", "nope")).GetString());
        var wrong = "The username or password you entered is incorrect.";
        Assert.Equal(wrong, await visitor.SignInUrl("admin", "Wrong123"));
        // An unknown name gets the same message as a wrong password.
        Assert.Equal(wrong, await visitor.SignInUrl("nobody-here", "Wrong123"));
        Assert.Equal(wrong, await visitor.SignInUrl("admin", "Wrong123", "Account/AdminLogOn"));
        Assert.Equal("username and password are mandatory", await visitor.SignInUrl("admin", ""));
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account()
    {
        var name = await (await Browser.Admin()).NewUser();
        var visitor = new Browser();
        // Four failures only report wrong credentials. The fifth locks the account, after which
        // even the right password is answered with Lockout.
        for (int i = 0; i < 4; i++)
            Assert.Equal("The username or password you entered is incorrect.", await visitor.SignInUrl(name, "Wrong123"));
        Assert.Equal("Lockout", await visitor.SignInUrl(name, "Wrong123"));
        Assert.Equal("Lockout", await visitor.SignInUrl(name, "secret1"));
    }

    [Fact]
    public async Task Sign_out_ends_the_session()
    {
        var admin = await Browser.Admin();
        Assert.Equal("/Account/LogOn", await admin.RedirectOf("Account/LogOff"));
        // After sign-out, the old cookie no longer opens the admin page.
        Assert.StartsWith("/Account/LogOn?ReturnUrl=", await admin.RedirectOf("Admin/ListVehData"));
    }

    [Fact]
    public async Task Anonymous_and_wrong_role_requests_go_to_sign_in()
    {
        var admin = await Browser.Admin();
        var user = await Browser.User(await admin.NewUser());
        // The return address is the requested path, URL-encoded with lowercase %2f.
        Assert.Equal("/Account/LogOn?ReturnUrl=%2fAdmin%2fListUserprofiles", await new Browser().RedirectOf("Admin/ListUserprofiles"));
        Assert.StartsWith("/Account/LogOn?ReturnUrl=", await user.RedirectOf("Admin/ListVehData"));
        // Roles don't overlap: the administrator is turned away from the user area too.
        Assert.StartsWith("/Account/LogOn?ReturnUrl=", await admin.RedirectOf("User/Index"));
        // Null means no redirect, so the user is served the page.
        Assert.Null(await user.RedirectOf("User/Index"));
    }
}
