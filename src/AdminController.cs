/*
 * Serves the administrator back office with paged JSON grids, account create, edit and delete, and
 * a CSV import that replaces the vehicle cost records. The grid actions read page, rows, sort and
 * order from the request, filter and sort an Entity Framework query, clamp the page to the range
 * that exists and return the total with one page of rows. User actions change the identity account
 * through the OWIN ApplicationUserManager and the matching vi_userprofiles row through the shared
 * vidbEntities context. Import takes two calls on a file in ~/Upload: GetImportInfo counts columns
 * and data rows, then DoImportData truncates vi_VehRecords and reloads it inside one transaction.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using zenridex.Models;
using System.Text.RegularExpressions;
using System.Text;
using System.Data;
using LumenWorks.Framework.IO.Csv;

namespace zenridex.Controllers
{
    /// <summary>
    /// The role check on the class covers every action, including the JSON endpoints the views
    /// call.
    /// </summary>
    [Authorize(Roles = "Administrators")]
    public class AdminController : Controller
    {
        /// <summary>
        /// One context per controller instance, shared by all the queries below and released in
        /// Dispose.
        /// </summary>
        private vidbEntities db = new vidbEntities();

        /// <summary>
        /// Whole integers with an optional leading minus, such as "-12". Decimals such as "1.5" do
        /// not match.
        /// </summary>
        private Regex regexInt = new Regex(@"^-?\d+$");
        /// <summary>
        /// Digits, an optional point, then more optional digits. "12", "12." and "12.5" match, but
        /// ".5" and "1.2.3" do not, so those money cells stay empty.
        /// </summary>
        private Regex regexFloat = new Regex(@"^-?\d+\.?\d*$");
        private Regex regexFloatWithComma = new Regex(@"^-?([0-9]{1,3}(,[0-9]{3})*(\.[0-9]+)?|\.[0-9]+)$");
        /// <summary>
        /// Finds runs of two or more whitespace characters so the import can collapse them to a
        /// single space.
        /// </summary>
        private Regex regexSpaces = new Regex(@"\s{2,}");
        private Regex regexPct = new Regex(@"^-?\d+\.?\d*%$");
 
        /// <summary>
        /// Any character other than a digit, minus or point. Stripping these turns "$1,234.50" into
        /// "1234.50".
        /// </summary>
        private Regex regexNotNumber = new Regex(@"[^-0-9\.]");
        /// <summary>
        /// Accounting-style negatives in brackets, such as "$(1,234.50)". Stripping removes the
        /// brackets, so this match is the only way the sign is kept.
        /// </summary>
        private Regex regexNegNumber = new Regex(@"^\$\(([0-9]{1,3}(,[0-9]{3})*(\.[0-9]+)?|\.[0-9]+)\)$");

        private ApplicationUserManager _userManager;

        public ApplicationUserManager UserManager
        {
            get
            {
                // When no manager was set, the one stored in the OWIN context for this request is
                // fetched on each get.
                return _userManager ?? Request.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
            private set
            {
                _userManager = value;
            }
        }


        /// <summary>
        /// Joins scheme, authority and application path. Scheme "https", authority "host:8080" and
        /// path "/app" are joined in that order, while a root path "/" is skipped so the result has
        /// no trailing slash.
        /// </summary>
        private string GetUrlPrefix()
        {
            string urlPrefix = Request.Url.Scheme + "://" + Request.Url.Authority;

            if (!string.IsNullOrEmpty(Request.ApplicationPath) && Request.ApplicationPath != "/")
            {
                urlPrefix += Request.ApplicationPath;
            }

            return urlPrefix;
        }

        /// <summary>
        /// Hands group and item to the navigation partial through ViewBag.
        /// </summary>
        public ActionResult Navigation(string group, string item)
        {
            ViewBag.Group = group;
            ViewBag.Item = item;
            return PartialView("PartialViews/Navigation");
        }

        public ActionResult Index()
        {
            // The vehicle record grid acts as the admin landing page.
            return RedirectToAction("ListVehData", "Admin");
        }

        public ActionResult ChangePassword()
        {
            return View(); 
        }

        [HttpPost]
        public JsonResult SaveChangePassword(string oldpassword, string newpassword)
        {
            string msg = "";
            // The account is the signed-in administrator's own, and ChangePassword checks
            // oldpassword before it sets the new one.
            IdentityResult result = UserManager.ChangePassword(User.Identity.GetUserId(), oldpassword, newpassword);

            // The reply is an HTML fragment sent as a JSON string. Every failure gets the same
            // text, including a new password the validator rejects.
            if (result.Succeeded)
            {
                msg = "<span style=\"color:green\">password changed successfully</span>";
            }
            else
            {
                msg = "<span style=\"color:red\">failed, please check old password</span>";
            }

            return Json(msg);
        }

        public ActionResult ListUserprofiles()
        {
            return View();
        }

        [HttpPost]
        public JsonResult GetUserprofiles(string field = "", string keyword = "")
        {
            // Request[...] reads form or query values, and int.Parse throws on text that is not a
            // number. Missing values default to page 1 of 15 rows, sorted by createdat ascending.
            int page = string.IsNullOrEmpty(Request["page"]) ? 1 : int.Parse(Request["page"]);
            int rows = string.IsNullOrEmpty(Request["rows"]) ? 15 : int.Parse(Request["rows"]);
            string sortby = string.IsNullOrEmpty(Request["sort"]) ? "createdat" : Request["sort"];
            string sortdir = string.IsNullOrEmpty(Request["order"]) ? "asc" : Request["order"];

            // Only profiles with RoleName "Users" are listed, so administrator profiles never show
            // in this grid.
            var query = from m in db.vi_userprofiles
                        where
                            m.RoleName == "Users"
                        select m;

            // The field values are the search selector keys. An unknown field, or an empty
            // keyword, leaves the query unfiltered.
            if (!string.IsNullOrEmpty(keyword))
            {
                switch (field)
                {
                    case "s_username":
                        query = query.Where(m => m.AspNetUser.UserName.Contains(keyword));
                        break;

                    case "s_firstname":
                        query = query.Where(m => m.firstname.Contains(keyword));
                        break;
                    case "s_lastname":
                        query = query.Where(m => m.lastname.Contains(keyword));
                        break;
                    case "s_phone":
                        query = query.Where(m => m.phone.Contains(keyword));
                        break;
                    case "s_addr":
                        query = query.Where(m => m.address.Contains(keyword));
                        break;
                }
            }

            // UserName sits on the related AspNetUser entity rather than on the profile, so it
            // gets its own sort. Here only "desc" sorts descending.
            if (sortby == "UserName")
            {
                if (sortdir == "desc")
                    query = query.OrderByDescending(m => m.AspNetUser.UserName);
                else
                    query = query.OrderBy(m => m.AspNetUser.UserName);
            }
            else
            {
                // The name-based OrderBy takes the property name and an ascending flag. Here any
                // order other than "asc" sorts descending, so "DESC" gives opposite results in the
                // two branches.
                query = query.OrderBy(sortby, sortdir == "asc");
            }

            int count = query.Count();

            // Integer division plus one for any remainder is a ceiling. With 31 matches and 15
            // rows, 31/15 = 2 with remainder 1, which gives 3 pages.
            int pages = count / rows;

            if (count % rows > 0) pages++;

            // An empty result still reports one page, so the Skip below stays at zero instead of
            // going negative.
            if (pages <= 0) pages = 1;

            if (page <= 0)
            {
                page = 1;
            }
            else if (page > pages)
            {
                page = pages;
            }

            // ToList runs the paged SQL query. The projection, including the yyyy/MM/dd HH:mm date
            // text, then runs in memory on those rows.
            var data = from m in query.Skip((page - 1) * rows).Take(rows).ToList()
                       select new {
                           id = m.id,
                           username = m.AspNetUser.UserName,
                           firstname = m.firstname,
                           lastname = m.lastname,
                           phone = m.phone,
                           address = m.address,
                           createtime = string.Format("{0:yyyy/MM/dd HH:mm}", m.createdat)
                       };

            // Return result
            return Json(new
            {
                total = count,
                rows = data
            });
        }

        [HttpPost]
        public JsonResult IfUserprofileExist(string username)
        {
            // Searches profiles in every role, unlike the grid, so a name taken by an
            // administrator also counts as existing.
            return Json(db.vi_userprofiles.Any(m => m.AspNetUser.UserName == username));
        }

        [HttpPost]
        public JsonResult SaveUserProfile(string username, string email, string password,
            string firstname, string lastname, string phone, string address)
        {
            try
            {
                var role = "Users";

                // The duplicate check is done on profile rows before the identity account is made,
                // so the reply can carry a plain message.
                var isDup = db.vi_userprofiles.Any(m => m.AspNetUser.UserName == username);

                if (isDup)
                {
                    return Json("Duplicated username detected");
                }
                else
                {
                    var user = new ApplicationUser() { UserName = username, Email = email };

                    // Create applies the manager's user and password validators. When they fail,
                    // their messages are joined with commas and sent back.
                    var result = UserManager.Create(user, password);

                    if (result.Succeeded)
                    {
                        // These steps run only after the account exists, because the role, the
                        // lockout flag and the profile row all need user.Id. An exception here
                        // returns its message while the account is already created.
                        UserManager.AddToRole(user.Id, role);
                        UserManager.SetLockoutEnabled(user.Id, true); 

                        var up = new vi_userprofiles();
                        up.UserId = user.Id;
                        up.email = email;
                        up.firstname = firstname;
                        up.lastname = lastname;
                        up.phone = phone;
                        up.address = address;
                        up.createdat = DateTime.Now;
                        up.RoleName = role;
                        db.vi_userprofiles.Add(up);
                        db.SaveChanges(); 
                        return Json("ok");
                    }
                    else
                    {
                        return Json(string.Join(",", result.Errors));
                    }
                }
            }
            catch (Exception exc)
            {
                return Json(exc.Message);
            }
        }

        [HttpPost]
        public JsonResult GetUserprofileById(int id)
        {
            // FirstOrDefault yields null for an unknown id, which reaches the client as a JSON
            // null.
            var data = (from m in db.vi_userprofiles
                        where
                            m.id == id
                        select new
                        {
                            id = m.id,
                            UserName = m.AspNetUser.UserName,
                            email = m.email,
                            firstname = m.firstname,
                            lastname = m.lastname,
                            phone = m.phone,
                            address=m.address
                        }).FirstOrDefault();

            return Json(data);
        }

        [HttpPost]
        public JsonResult UpdateUserprofile(int id,
            string username, string email,
            string firstname, string lastname, string phone,
            string address, bool ischange, string newpassword)
        {
            try
            {
                var up = (from m in db.vi_userprofiles
                          where m.id == id
                          select m).FirstOrDefault();

                if (up != null)
                {
                    // Another profile with the new name blocks the edit before anything is
                    // changed.
                    if (username != up.AspNetUser.UserName)
                    {
                        if (db.vi_userprofiles.Any(m => m.AspNetUser.UserName == username))
                        {
                            return Json("Duplicated username detected!");
                        }
                    }
                     
                    // The identity account is updated only when the name changes, so an email
                    // change alone reaches the profile row but not AspNetUser.Email.
                    if (username != up.AspNetUser.UserName)
                    {
                        var user = UserManager.FindById(up.UserId);
                        user.UserName = username;
                        user.Email = email;

                        if (UserManager.Update(user) != IdentityResult.Success)
                        { 
                            return Json("failed to change username");
                        } 
                    }

                    // These profile changes are written only by the SaveChanges further down. An
                    // early return from the password step leaves them unsaved, while a username
                    // change made above is already stored.
                    up.email = email;
                    up.firstname = firstname;
                    up.lastname = lastname;
                    up.phone = phone;
                    up.address = address;

                    // A reset token generated on the server lets the administrator set a new
                    // password without knowing the old one. The password validators still apply to
                    // newpassword.
                    if (ischange)
                    {
                        var token = UserManager.GeneratePasswordResetToken(up.UserId);

                        var result = UserManager.ResetPassword(up.UserId, token, newpassword);

                        if (!result.Succeeded)
                        {
                            return Json(string.Join(",", result.Errors));
                        }
                    }

                    // This is the single save for the profile edits made above.
                    db.SaveChanges();

                    return Json("ok");
                }
                else
                {
                    return Json("Not exist");
                }
            }
            catch (Exception exc)
            {
                return Json(exc.Message);
            }
        }

        [HttpPost]
        public JsonResult DelUserProfile(int id)
        {
            try
            {
                var up = (from m in db.vi_userprofiles
                          where m.id == id
                          select m).FirstOrDefault();

                if (up == null)
                {
                    return Json("Not exist");
                }

                // The identity account linked to the profile is removed through the manager.
                // Success gives "ok", and failure gives the manager's errors joined with commas.
                var user = UserManager.FindById(up.UserId);

                var result = UserManager.Delete(user);

                if (result.Succeeded)
                {
                    return Json("ok");
                }
                else
                {
                    return Json(string.Join(",", result.Errors));
                }
            }
            catch (Exception exc)
            {
                return Json(exc.Message);
            }
        }


        public ActionResult ImportData()
        {
            return View(); 
        }

        [HttpPost]
        public JsonResult GetImportInfo(string filename, string filepath)
        {
            int col = 0, row = 0; 
            // Path.GetFileName keeps only the last segment, so "a/b/data.csv" is opened as
            // ~/Upload/data.csv.
            filepath = Path.Combine(Server.MapPath("~/Upload/"), Path.GetFileName(filepath));
            // The false flag treats the first line as a record, not as headers. Encoding.Default
            // is the system ANSI code page.
            using (var csv = new CsvReader(new StreamReader(filepath, Encoding.Default), false))
            {
                // FieldCount is taken from the first record, and enumerating the reader then reads
                // every line.
                col = csv.FieldCount;
                row = csv.ToList().Count;
            }
            // The first line is a header, so a file of 101 lines reports 100 rows. An empty file
            // reports 0.
            return Json(new { col=col, row=(row>0?row-1:0)});
        }

        [HttpPost]
        public JsonResult DoImportData(string filename, string filepath)
        {
            try
            {
                // The file is resolved inside ~/Upload the same way as in GetImportInfo.
                filepath = Path.Combine(Server.MapPath("~/Upload/"), Path.GetFileName(filepath));
                int row = 0, processed = 0, success = 0, error = 0; 

                string err_id = "", success_id = "";

                // The reader is opened first. The truncate and the insert then share one
                // transaction, so an exception before Commit leaves the transaction uncommitted
                // when it is disposed.
                using (var csv = new CsvReader(new StreamReader(filepath, Encoding.Default), false))
                using (var transaction = db.Database.BeginTransaction())
                {
                    var col = csv.FieldCount;

                    var heads = csv.GetFieldHeaders();

                    // Every existing vehicle record is removed, so each import replaces the table
                    // rather than adding to it.
                    db.Database.ExecuteSqlCommand("truncate table vi_VehRecords");

                    string fvalue;
                    bool isNeg;

                    var itemlist = new List<vi_VehRecords>();

                    // This read consumes the header line, because the reader was opened without
                    // header handling.
                    csv.ReadNextRecord();

                    row++;
                     
                    while (csv.ReadNextRecord())
                    {
                        row++;
                        // A failing row is counted in error and dropped without stopping the
                        // import. A short row throws on its column index, and "99999999999"
                        // matches regexInt but overflows Convert.ToInt32.
                        try
                        {
                            var item = new vi_VehRecords();
                             
                            // Text cells are trimmed and internal runs of whitespace collapse to
                            // one space, so "  Ford   F-150 " becomes "Ford F-150".
                            fvalue = regexSpaces.Replace(csv[0].Trim(), " ").Trim();
                            // A non-integer cell leaves the property unset rather than failing the
                            // row.
                            if (regexInt.IsMatch(fvalue))
                                item.veh_no = Convert.ToInt32(fvalue);

                            item.datasource = regexSpaces.Replace(csv[1].Trim(), " ").Trim(); 
                            item.datatype = regexSpaces.Replace(csv[2].Trim(), " ").Trim(); 
                            item.cost_category = regexSpaces.Replace(csv[3].Trim(), " ").Trim(); 
                            item.datatype_nbr = regexSpaces.Replace(csv[4].Trim(), " ").Trim(); 
                            item.vin = regexSpaces.Replace(csv[5].Trim(), " ").Trim();

                            fvalue= regexSpaces.Replace(csv[6].Trim(), " ").Trim();
                            if (regexInt.IsMatch(fvalue))
                                item.year =Convert.ToInt32(fvalue);

                            item.make = regexSpaces.Replace(csv[7].Trim(), " ").Trim(); 
                            item.model_from_invoice = regexSpaces.Replace(csv[8].Trim(), " ").Trim(); 
                            item.equip_pkg = regexSpaces.Replace(csv[9].Trim(), " ").Trim(); 
                            item.model = regexSpaces.Replace(csv[10].Trim(), " ").Trim(); 
                            item.trim = regexSpaces.Replace(csv[11].Trim(), " ").Trim(); 
                            item.trim_short = regexSpaces.Replace(csv[12].Trim(), " ").Trim(); 
                            item.engine = regexSpaces.Replace(csv[13].Trim(), " ").Trim(); 
                            item.transmission = regexSpaces.Replace(csv[14].Trim(), " ").Trim(); 
                            item.drivetrain = regexSpaces.Replace(csv[15].Trim(), " ").Trim(); 
                            item.package_code = regexSpaces.Replace(csv[16].Trim(), " ").Trim(); 
                            item.included = regexSpaces.Replace(csv[17].Trim(), " ").Trim(); 
                            item.option_name = regexSpaces.Replace(csv[18].Trim(), " ").Trim();

                            // Column 19 shows the money parsing used for columns 19 to 23.
                            // "$(1,234.50)" sets isNeg, is stripped to "1234.50" and stored as
                            // -1234.50. "-$50" keeps its minus and becomes -50. "N/A" strips to ""
                            // and stays unset.
                            isNeg = regexNegNumber.IsMatch(csv[19].Trim());
                            fvalue = regexNotNumber.Replace(csv[19].Trim(), "");
                            fvalue = regexSpaces.Replace(fvalue, " ").Trim();

                            if (regexFloat.IsMatch(fvalue))
                                item.price_retail = isNeg?-Convert.ToDecimal(fvalue):Convert.ToDecimal(fvalue);

                            isNeg = regexNegNumber.IsMatch(csv[20].Trim());
                            fvalue = regexNotNumber.Replace(csv[20].Trim(), "");
                            fvalue = regexSpaces.Replace(fvalue, " ").Trim();

                            if (regexFloat.IsMatch(fvalue))
                                item.cost = isNeg? -Convert.ToDecimal(fvalue) : Convert.ToDecimal(fvalue);

                            isNeg = regexNegNumber.IsMatch(csv[21].Trim());
                            fvalue = regexNotNumber.Replace(csv[21].Trim(), "");
                            fvalue = regexSpaces.Replace(fvalue, " ").Trim();
                             
                            if (regexFloat.IsMatch(fvalue))
                                item.profit = isNeg ? -Convert.ToDecimal(fvalue) : Convert.ToDecimal(fvalue);

                            // The sign must be taken from the raw cell before stripping, because
                            // the brackets that mark a negative are removed with the other
                            // characters.
                            isNeg = regexNegNumber.IsMatch(csv[22].Trim());
                            fvalue = regexNotNumber.Replace(csv[22].Trim(), "");
                            fvalue = regexSpaces.Replace(fvalue, " ").Trim();
                             
                            if (regexFloat.IsMatch(fvalue))
                                item.lender = isNeg ? -Convert.ToDecimal(fvalue) : Convert.ToDecimal(fvalue);

                            isNeg = regexNegNumber.IsMatch(csv[23].Trim());
                            fvalue = regexNotNumber.Replace(csv[23].Trim(), "");
                            fvalue = regexSpaces.Replace(fvalue, " ").Trim();
                            
                            if (regexFloat.IsMatch(fvalue))
                                item.manheim = isNeg ? -Convert.ToDecimal(fvalue) : Convert.ToDecimal(fvalue);

                            // Parsed rows collect in memory and are inserted together after the
                            // loop.
                            itemlist.Add(item);
                            success++;
                        } catch (Exception)
                        {
                            error++;
                        }
                        processed++;
                    }

                    // One AddRange and one SaveChanges write every good row inside the transaction
                    // opened with the truncate.
                    db.vi_VehRecords.AddRange(itemlist);

                    db.SaveChanges();
                    transaction.Commit();
                }

                // The uploaded file is passed to UploadController.DelFile only after a commit. An
                // exception skips this call.
                UploadController.DelFile(filepath);

                // The reply counts imported rows and rejected data lines, and the header line is
                // in neither count.
                return Json(new
                {
                    r = "ok",
                    d = string.Format("{0} records imported, {1} lines could not be read", success, error)
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    r = "fail",
                    d = ex.Message
                });
            }
        }

        public ActionResult ListVehData()
        {
            return View();
        }

        [HttpPost]
        public JsonResult GetVehRecords(string field = "", string keyword = "")
        {
            // Request values are parsed the same way as in GetUserprofiles, with id as the default
            // sort.
            int page = string.IsNullOrEmpty(Request["page"]) ? 1 : int.Parse(Request["page"]);
            int rows = string.IsNullOrEmpty(Request["rows"]) ? 15 : int.Parse(Request["rows"]);
            string sortby = string.IsNullOrEmpty(Request["sort"]) ? "id" : Request["sort"];
            string sortdir = string.IsNullOrEmpty(Request["order"]) ? "asc" : Request["order"];

            var query = from m in db.vi_VehRecords
                        select m;

            if (!string.IsNullOrEmpty(keyword))
            {
                switch (field)
                {
                    // Only a VIN substring search is offered. Any other field value leaves the
                    // query unfiltered.
                    case "s_vin":
                        query = query.Where(m => m.vin.Contains(keyword)); 
                        break; 
                }
            }

            // Only "desc" flips VIN sorting, while other columns go through the name-based
            // OrderBy, where anything but "asc" sorts descending.
            if (sortby == "vin")
            {
                if (sortdir == "desc")
                    query = query.OrderByDescending(m => m.vin);
                else
                    query = query.OrderBy(m => m.vin);
            }
            else
            {
                query = query.OrderBy(sortby, sortdir == "asc");
            }

            int count = query.Count(); 
            // The page count and clamping work as in GetUserprofiles, so 0 records still report
            // one page.
            int pages = count / rows;
             
            if (count % rows > 0) pages++; 
            if (pages <= 0) pages = 1; 

            if (page <= 0) {
                page = 1;
            }
            else if (page > pages) {
                page = pages;
            }

            // AsEnumerable runs the paged query first, so the money formatting below runs in
            // memory and not in SQL.
            var data = from m in query.Skip((page - 1) * rows).Take(rows).AsEnumerable()
                       select new {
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
                           price_retail = m.price_retail.HasValue ? (m.price_retail.Value >= 0 ? String.Format("${0:n0}", m.price_retail.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.price_retail.Value)))) : "",
                           cost = m.cost.HasValue ? (m.cost.Value >= 0 ? String.Format("${0:n0}", m.cost.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.cost.Value)))) : "",
                           profit = m.profit.HasValue ? (m.profit.Value >= 0 ? String.Format("${0:n0}", m.profit.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.profit.Value)))) : "",
                           lender = m.lender.HasValue ? (m.lender.Value >= 0 ? String.Format("${0:n0}", m.lender.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.lender.Value)))) : "",
                           manheim = m.manheim.HasValue ? (m.manheim.Value >= 0 ? String.Format("${0:n0}", m.manheim.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.manheim.Value)))) : ""
                       };

            // Return result
            return Json(new
            {
                total = count,
                rows = data
            });
        }

        [HttpPost]
        public JsonResult GetVehRecordById(int id)
        {
            // The id filter runs in SQL, and AsEnumerable moves the same money formatting as the
            // grid into memory.
            var data = (from m in db.vi_VehRecords
                        where
                            m.id == id
                        select m).AsEnumerable()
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
                           price_retail = m.price_retail.HasValue ? (m.price_retail.Value >= 0 ? String.Format("${0:n0}", m.price_retail.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.price_retail.Value)))) : "",
                           cost = m.cost.HasValue ? (m.cost.Value >= 0 ? String.Format("${0:n0}", m.cost.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.cost.Value)))) : "",
                           profit = m.profit.HasValue ? (m.profit.Value >= 0 ? String.Format("${0:n0}", m.profit.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.profit.Value)))) : "",
                           lender = m.lender.HasValue ? (m.lender.Value >= 0 ? String.Format("${0:n0}", m.lender.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.lender.Value)))) : "",
                           manheim = m.manheim.HasValue ? (m.manheim.Value >= 0 ? String.Format("${0:n0}", m.manheim.Value) : (string.Format("<span style='color:red;'>-${0:n0}</span>", Math.Abs(m.manheim.Value)))) : ""
                       })
                       .FirstOrDefault();

            // An unknown id serializes as null.
            return Json(data);
        }

        [HttpPost]
        public JsonResult DelVehRecord(int id)
        {
            try
            {
                // ExecuteSqlCommand sends the {0} placeholder as a parameter. The affected row
                // count is not checked, so an unknown id also answers "ok".
                db.Database.ExecuteSqlCommand("DELETE FROM vi_VehRecords WHERE id={0}", id);
                return Json("ok");
            }
            catch (Exception exc)
            {
                return Json(exc.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The context is released only on a managed dispose, and then the base controller
            // cleans up its own resources.
            if (disposing) db.Dispose();
            base.Dispose(disposing);
        }
    }
}
