using System.Data.Entity;
using System.Web.Mvc;
using System.Web.Routing;
using zenridex.Models;

namespace zenridex
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            Database.SetInitializer<vidbEntities>(null);
            Database.SetInitializer<ApplicationDbContext>(null);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
