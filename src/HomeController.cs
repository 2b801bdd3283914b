/*
 * Index sends every visitor to Account's LogOn action; About and Contact each set a ViewBag
 * message and render their default view.
 */
using System.Web.Mvc;

namespace zenridex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return RedirectToAction("LogOn", "Account");
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }
    }
}
