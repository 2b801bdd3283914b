/*
 * Serves pages and JSON endpoints for signed-in users in the "Users" role: changing their
 * password, reading and editing their own profile, and browsing vehicle records. Profile actions
 * find the vi_userprofiles row by the identity's user id, and an email change goes through the
 * identity user manager before the profile row is touched. The vehicle grid shows one record per
 * vin, paged and sorted. VehRecord expands one record with the option lists of the records sharing
 * its vin. One database context lives as long as the controller and is disposed with it.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.Data;

using LumenWorks.Framework.IO.Csv;
using zenridex.Models;
using System.Text.RegularExpressions;

namespace zenridex.Controllers
{
    [Authorize(Roles = "Users")]
    public class UserController : Controller
    {
        private Regex regexInt = new Regex(@"^\d+$");
        private Regex regFloat = new Regex(@"^\d+\.?\d*$");
        private Regex regexSpaces = new Regex(@"\s{2,}");
        private Regex regexNotWord = new Regex(@"[^a-zA-Z0-9_@-]+");

        /// <summary>
        /// Shared by every action in this request's controller instance; released in Dispose.
        /// </summary>
        private vidbEntities db = new vidbEntities();
        private ApplicationUserManager _userManager;
        public ApplicationUserManager UserManager
        {
            get
            {
                // When no manager was assigned, the OWIN context is asked again on each access
                // rather than the result being stored in _userManager.
                return _userManager ?? Request.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
            private set
            {
                _userManager = value;
            }
        }

        private string GetFullPathOfResource(string relpath)
        {
            String HostPath = Request.Url.Scheme + "://" + Request.Url.Authority;
            if (!string.IsNullOrEmpty(Request.ApplicationPath)
                && Request.ApplicationPath != "/")
            {
                HostPath += Request.ApplicationPath;
            }
            return string.Format("{0}/{1}", HostPath, relpath);
        }

        /// <summary>
        /// Same as GetFullPathOfResource but without the scheme or a relative path, e.g.
        /// "host:8080/app".
        /// </summary>
        private string GetHostPathOfResource()
        {
            String HostPath = Request.Url.Authority;
            if (!string.IsNullOrEmpty(Request.ApplicationPath)
                && Request.ApplicationPath != "/")
            {
                HostPath += Request.ApplicationPath;
            }
            return HostPath;
        }

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult ChangePassword()
        {
            return View();
        }

        [HttpPost]
        public JsonResult SaveChangePassword(string oldpassword, string newpassword)
        {
            string result = "";

            // Identity checks oldpassword against the stored hash itself, so a wrong old password
            // comes back as a failed result rather than an exception.
            IdentityResult changeResult = UserManager.ChangePassword(User.Identity.GetUserId(), oldpassword, newpassword);

            if (changeResult.Succeeded == true)
            {
                // The client receives ready-made HTML to display, coloured green on success and
                // red on failure.
                result = "<span style=\"color:green\">password changed successfully</span>";
            }
            else
            {
                result = "<span style=\"color:red\">failed, please check old password</span>";
            }
            return Json(result);
        }

        public ActionResult MyProfile()
        {
            return View();
        }

        [HttpPost]
        public JsonResult GetMyProfile()
        {
            string UserId = User.Identity.GetUserId();

            // Returns null serialized as JSON when the user has no profile row.
            var q = db.vi_userprofiles
                .Where(m => m.UserId == UserId)
                .Select(m => new
                {
                    id = m.id,
                    firstname = m.firstname,
                    lastname = m.lastname,
                    email = m.email,
                    phone = m.phone,
                    address = m.address,
                }).FirstOrDefault();

            return Json(q);
        }

        [HttpPost]
        public JsonResult UpdateMyProfile(string firstname, string lastname,string email, string phone, string address)
        {
            try
            {
                string UserId = User.Identity.GetUserId();
                vi_userprofiles profile = db.vi_userprofiles
                    .Where(m => m.UserId == UserId)
                    .FirstOrDefault();
                if (profile != null)
                {
                    string oldemail = profile.email;
                    // The identity account is updated first, so a rejected email leaves both the
                    // account and the profile row unchanged, because nothing is saved before the
                    // early return.
                    if(email!=oldemail)
                    {
                        var user = UserManager.FindById(UserId);
                        user.Email = email;
                        if(UserManager.Update(user)!= IdentityResult.Success)
                        {
                            return Json("failed to change email");
                        }
                        profile.email = email;
                    }

                    profile.firstname = firstname;
                    profile.lastname = lastname;                    
                    profile.phone = phone;
                    profile.address = address;
                    // One SaveChanges writes the email and the other fields together; the identity
                    // update above was already committed separately by the user manager.
                    db.SaveChanges();
                    return Json("ok"); 
                }

                // Reached when the signed-in user has no profile row.
                return Json("Invalid");
            }
            catch(Exception e)
            {
                // Any exception is reported to the client as its message text instead of an error
                // status.
                return Json(e.Message);
            }
                       
        }

        public ActionResult ListVehData(string field, string keyword)
        {
            // Echoed to the view so it can show the current search.
            ViewBag.SearchField = field;
            ViewBag.SearchKeyword = keyword;

            // Only an exact vin match triggers the redirect; other fields or partial vins fall
            // through to the list view.
            if (!string.IsNullOrEmpty(field) && !string.IsNullOrEmpty(keyword) && field == "s_vin")
            {
                if (db.vi_VehRecords.Any(m => m.vin == keyword))
                {
                    // Opens the lowest-id record carrying that vin, the same record the grid shows
                    // for that vin.
                    return RedirectToAction("VehRecord", "User", new
                    {
                        id = db.vi_VehRecords.Where(m => m.vin == keyword).OrderBy(m => m.id).Select(m => m.id).FirstOrDefault()
                    });
                }
            }
            

            return View();
        }

        [HttpPost]
        public JsonResult GetVehRecords(string field = "", string keyword = "")
        {
            string UserId = User.Identity.GetUserId();

            // Paging and sorting come from the grid's form or query values; a non-numeric page or
            // rows makes int.Parse throw.
            int page = String.IsNullOrEmpty(Request["page"]) ? 1 : int.Parse(Request["page"]);
            int rows = String.IsNullOrEmpty(Request["rows"]) ? 20 : int.Parse(Request["rows"]);
            if (rows <= 0)
            {
                rows = 20;
            }

            string SortColumn = String.IsNullOrEmpty(Request["sort"]) ? "id" : Request["sort"];
            string SortOrder = String.IsNullOrEmpty(Request["order"]) ? "asc" : Request["order"];

            // Collapses the table to one row per vin, keeping the lowest id in each group, so the
            // grid lists vehicles rather than their option rows.
            var rcd = db.vi_VehRecords
                .GroupBy(m => m.vin, (key, g) => g.OrderBy(n => n.id).FirstOrDefault());


            if (!string.IsNullOrEmpty(keyword))
            {
                switch (field)
                {
                    case "s_vin":
                        // Substring match on vin; any other field value leaves the list
                        // unfiltered.
                        rcd = rcd.Where(m => m.vin.Contains(keyword));
                        break;
                }
            }


            // vin is sorted here explicitly; every other column name goes through the string-keyed
            // OrderBy overload, where any order other than "asc" counts as descending.
            if (SortColumn == "vin")
            {
                if (SortOrder == "desc")
                    rcd = rcd.OrderByDescending(m => m.vin);
                else
                    rcd = rcd.OrderBy(m => m.vin);
            }
            else
            {
                rcd = rcd.OrderBy(SortColumn, SortOrder == "asc");
            }

            // Page count is a rounded-up division. For example, 45 records with 20 rows per page
            // give 45/20 = 2 with remainder 5, so 3 pages. An empty result still counts as 1 page
            // so that page clamps to 1 and Skip gets 0.
            int totalRecords = rcd.Count();
            var pagecnt = totalRecords / rows;
            if (totalRecords % rows > 0)
                pagecnt++;

            if (pagecnt <= 0)
                pagecnt = 1;

            if (page <= 0)
            {
                page = 1;
            }
            else if (page > pagecnt)
            {
                // A page past the end shows the last page. In the example, page 5 becomes 3,
                // Skip(40).Take(20) returns the last 5 rows.
                page = pagecnt;
            }

            var jsons = rcd
                .Skip((page - 1) * rows)
                .Take(rows)
                .AsEnumerable()
                .Select(m => new
                {
                    id = m.id,
                    veh_no = m.veh_no,
                    datasource = m.datasource,
                    datatype = m.datatype,
                    cost_category = m.cost_category,
                    datatype_nbr = m.datatype_nbr,
                    vin = m.vin,
                    year = m.year,
                    make = m.make,
                    model_from_invoice = m.model_from_invoice,
                    equip_pkg = m.equip_pkg,
                    model = m.model,
                    trim = m.trim,
                    trim_short = m.trim_short,
                    engine = m.engine,
                    transmission = m.transmission,
                    drivetrain = m.drivetrain,
                    package_code = m.package_code,
                    included = m.included,
                    option_name = m.option_name,
                    price_retail = m.price_retail.HasValue ? (m.price_retail.Value >= 0 ? $"${m.price_retail.Value:n0}" : $"<span style='color:red;'>-${Math.Abs(m.price_retail.Value):n0}</span>") : "",
                    cost = m.cost.HasValue ? (m.cost.Value >= 0 ? $"${m.cost.Value:n0}" : $"<span style='color:red;'>-${Math.Abs(m.cost.Value):n0}</span>") : "",
                    profit = m.profit.HasValue ? (m.profit.Value >= 0 ? $"${m.profit.Value:n0}" : $"<span style='color:red;'>-${Math.Abs(m.profit.Value):n0}</span>") : "",
                    lender = m.lender.HasValue ? (m.lender.Value >= 0 ? $"${m.lender.Value:n0}" : $"<span style='color:red;'>-${Math.Abs(m.lender.Value):n0}</span>") : "",
                    manheim = m.manheim.HasValue ? (m.manheim.Value >= 0 ? $"${m.manheim.Value:n0}" : $"<span style='color:red;'>-${Math.Abs(m.manheim.Value):n0}</span>") : "",

                });

            // total is the count before paging, so the grid can size its pager.
            return Json(new
            {
                total = totalRecords,
                rows = jsons
            });

        }

        /// <summary>
        /// Returns the view with a null model when no record has this id.
        /// </summary>
        public ActionResult VehRecord(int id)
        {
            var q = db.vi_VehRecords
                .Where(m => m.id == id)
                .Select(m => new VinRecViewModel
                {
                    id = m.id,
                    veh_no = m.veh_no,
                    datasource = m.datasource,
                    datatype = m.datatype,
                    cost_category = m.cost_category,
                    datatype_nbr = m.datatype_nbr,
                    vin = m.vin,
                    year = m.year,
                    make = m.make,
                    model_from_invoice = m.model_from_invoice,
                    equip_pkg = m.equip_pkg,
                    model = m.model,
                    trim = m.trim,
                    trim_short = m.trim_short,
                    engine = m.engine,
                    transmission = m.transmission,
                    drivetrain = m.drivetrain,
                    package_code = m.package_code,
                    included = m.included,
                    option_name = m.option_name,
                    price_retail = m.price_retail,
                    cost = m.cost,
                    profit = m.profit,
                    lender = m.lender,
                    manheim = m.manheim,

                    options_s = db.vi_VehRecords.Where(n => n.vin == m.vin && n.included == "s").OrderBy(n => n.option_name).Select(n => new VehStandardOptionModel
                    {
                        option_name = n.option_name,
                    }).ToList(),
                    options_o = db.vi_VehRecords.Where(n => n.vin == m.vin && n.included == "o").OrderBy(n => n.option_name).Select(n => new VehOptionalOptionModel
                    {
                        option_name = n.option_name,
                    }).ToList(),
                }).FirstOrDefault();

            return View(q);
        }

        protected override void Dispose(bool disposing)
        {
            // The context is disposed only when called from Dispose(), not from a finalizer.
            if (disposing) db.Dispose();
            base.Dispose(disposing);
        }
    }
}
