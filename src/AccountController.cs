/*
 * Handles sign-in and sign-out over MVC actions. The GET actions render the sign-in views. The
 * POST actions check the required fields, validate a captcha, then attempt a password sign-in with
 * lockout enabled and reply with JSON. On success the user's role picks the url value sent back
 * ("admin" or "user"), while every failure comes back as a plain message string, so the client
 * must tell a result object from a string. The Identity managers are resolved lazily from the
 * current request's OWIN context, and LogOff clears the application cookie before redirecting to
 * LogOn.
 */
using BotDetect.Web.UI.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using zenridex.Models;
namespace zenridex.Controllers
{
    public class AccountController : Controller
    {

        /// <summary>
        /// These backing fields stay null unless assigned through the private setters; while null,
        /// the properties below fetch the instance from the request's OWIN context.
        /// </summary>
        private ApplicationUserManager _userManager;
        private ApplicationRoleManager _roleManager;
        private ApplicationSignInManager _signInManager;

        /// <summary>
        /// Used only by LogOff, which needs the request's authentication manager to remove the
        /// sign-in cookie.
        /// </summary>
        private IAuthenticationManager AuthenticationManager
        {
            get
            {
                return HttpContext.GetOwinContext().Authentication;
            }
        }

        public ApplicationUserManager UserManager
        {
            get
            {
                // When the field is null, the manager registered in the OWIN context is returned
                // but not stored, so each access asks the context again.
                return _userManager ?? Request.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
            private set
            {
                _userManager = value;
            }
        }

        public ApplicationRoleManager RoleManager
        {
            get
            {
                return _roleManager ?? Request.GetOwinContext().GetUserManager<ApplicationRoleManager>();
            }
            private set
            {
                _roleManager = value;
            }
        }
        public ApplicationSignInManager SignInManager
        {
            get
            {
                return _signInManager ?? HttpContext.GetOwinContext().Get<ApplicationSignInManager>();
            }
            private set
            {
                _signInManager = value;
            }
        }

        /// <summary>
        /// A data context is created with each controller instance and released in Dispose.
        /// </summary>
        vidbEntities db = new vidbEntities();

        string GetFullPathOfResource(string relpath)
        {
            string path = Request.Url.Scheme + "://" + Request.Url.Authority;
            if (String.IsNullOrEmpty(Request.ApplicationPath) || Request.ApplicationPath == "/")
            {
                // Application is placed directly in Domain Web site (under http://example.com/)
                // We don't need to add something to path
            }
            else
            {
                // Application is placed in virtual directory (like http://example.com/myShop/)
                // We need to add it to path
                path += Request.ApplicationPath;
            }
            // Add path of requested resource
            return String.Format("{0}/{1}", path, relpath);
        }

        //
        // GET: /Account/LogOn
        public ActionResult LogOn()
        {
            return View();
        }


        //
        // POST: /Account/LogOn
        [HttpPost]
        [OutputCache(Location = OutputCacheLocation.None, NoStore = true)]
        public JsonResult LogOn(string username, string password, string captchaid, string instanceid, string userinput, bool remember = false)
        {
            // A null or empty user name or password returns the message straight away, before the
            // captcha is checked.
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                try
                {
                    // The captcha is checked before any user lookup or password attempt, so a
                    // wrong code never reaches PasswordSignIn and never counts toward lockout.
                    if (!MvcCaptcha.Validate(captchaid, userinput, instanceid))
                    {
                        return Json("Verify code is incorrect");
                    }
                    else
                    {
                        // An unknown user name gets the same message as a wrong password, so the
                        // reply does not show which of the two failed.
                        var user = UserManager.FindByName(username);

                        if (user != null)
                        {

                            // With shouldLockout set, failed attempts count toward lockout, and a
                            // locked account is reported separately as "Lockout".
                            var result = SignInManager.PasswordSignIn(username, password, remember, shouldLockout: true);
                            switch (result)
                            {
                                case SignInStatus.Success:
                                    // The user is read again by name and password to get the Id
                                    // for the role checks; Administrators is tested first, so a
                                    // user in both roles gets "admin".
                                    var userdetail = UserManager.Find(username, password);

                                    if (UserManager.IsInRole(userdetail.Id, "Administrators"))
                                    {
                                        return Json(new { result = "ok", url = "admin" });
                                    }
                                    else if (UserManager.IsInRole(userdetail.Id, "Users"))
                                    {
                                        return Json(new { result = "ok", url = "user" });
                                    }
                                    else
                                    {
                                        // A user who signs in but is in neither role gets an error
                                        // string rather than a result object.
                                        return Json("Incorrect role");
                                    }

                                case SignInStatus.LockedOut:
                                    return Json("Lockout");

                                // Failure and any other status, such as RequiresVerification, fall
                                // through to the generic credentials message.
                                default:
                                    return Json("The username or password you entered is incorrect.");
                            }
                        }
                        else
                        {
                            return Json("The username or password you entered is incorrect.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception thrown by the captcha check, the lookup or the sign-in is sent
                    // back as its message text in JSON.
                    return Json(ex.Message);
                }
            }
            else
            {
                return Json("username and password are mandatory");
            }

        }

        //
        // GET: /Account/AdminLogOn
        public ActionResult AdminLogOn()
        {
            return View();
        }

        //
        // POST: /Account/AdminLogOn
        [HttpPost]
        [OutputCache(Location = OutputCacheLocation.None, NoStore = true)]
        public JsonResult AdminLogOn(string username, string password, string captchaid, string instanceid, string userinput, bool remember = false)
        {
            // Unlike LogOn, this action skips the separate lookup by name, and a user in neither
            // role still gets a success object.
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                try
                {
                    if (!MvcCaptcha.Validate(captchaid, userinput, instanceid))
                    {
                        return Json("Captcha is incorrect");
                    }
                    else
                    {
                        var result = SignInManager.PasswordSignIn(username, password, remember, shouldLockout: true);
                        switch (result)
                        {
                            case SignInStatus.Success:
                                var userdetail = UserManager.Find(username, password);
                                if (UserManager.IsInRole(userdetail.Id, "Administrators"))
                                {
                                    return Json(new { result = "ok", url = "admin" });
                                }
                                else if (UserManager.IsInRole(userdetail.Id, "Users"))
                                {
                                    return Json(new { result = "ok", url = "user" });
                                }
                                else
                                {
                                    // The empty url tells the client that sign-in succeeded
                                    // without naming a role area.
                                    return Json(new { result = "ok", url = "" });
                                }

                            case SignInStatus.LockedOut:
                                return Json("Lockout");

                            default:
                                return Json("The username or password you entered is incorrect.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Json(ex.Message);
                }
            }
            else
            {
                return Json("username and password are mandatory");
            }


        }

        //
        // GET: /Account/LogOff
        public ActionResult LogOff()
        {
            // Only the application cookie type is signed out; after that the user is sent back to
            // the LogOn page.
            AuthenticationManager.SignOut(DefaultAuthenticationTypes.ApplicationCookie);
            return RedirectToAction("LogOn", "Account");
        }

        protected override void Dispose(bool disposing)
        {
            // The data context is released only when disposing is true, and the base class is
            // disposed after it.
            if (disposing) db.Dispose();
            base.Dispose(disposing);
        }
               
    }
}
