// Stand-in for OWIN/Katana (Owin, Microsoft.Owin, .Host.SystemWeb, .Security, .Security.Cookies),
// which no registry here serves: one IHttpModule, registered in Web.config, runs the OwinStartup
// once, gives each request its context, keeps the sign-in in a MachineKey-protected cookie and
// turns a 401 into a redirect to the sign-in page. Only the members the site calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Compilation;
using System.Web.Security;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            app.Properties[typeof(T).FullName] = (Func<IOwinContext, object>)(context => createCallback(new IdentityFactoryOptions<T>(), context));
            return app;
        }

        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            app.Properties[typeof(CookieAuthenticationOptions).FullName] = options;
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }
        public Type StartupType { get; private set; }
    }

    public struct PathString
    {
        public PathString(string value) { Value = value; }
        public string Value { get; private set; }
    }

    public interface IOwinContext
    {
        T Get<T>();
        IAuthenticationManager Authentication { get; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public bool IsPersistent { get; set; }
    }

    public interface IAuthenticationManager
    {
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; }
        public PathString LoginPath { get; set; }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return (IOwinContext)context.Items[typeof(IOwinContext)];
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    public class OwinHttpModule : IHttpModule
    {
        static readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        static bool started;

        static CookieAuthenticationOptions Cookie
        {
            get { object o; return properties.TryGetValue(typeof(CookieAuthenticationOptions).FullName, out o) ? (CookieAuthenticationOptions)o : null; }
        }

        internal static string CookieName(string authenticationType) { return ".AspNet." + authenticationType; }

        public void Init(HttpApplication application)
        {
            lock (properties)
            {
                if (!started)
                {
                    var startup = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                        .Select(a => a.GetCustomAttribute<OwinStartupAttribute>()).First(a => a != null).StartupType;
                    startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { new AppBuilder() });
                    started = true;
                }
            }
            application.BeginRequest += (s, e) => application.Context.Items[typeof(IOwinContext)] = new OwinContext(application.Context);
            application.AuthenticateRequest += (s, e) => Authenticate(application.Context);
            application.EndRequest += (s, e) => End(application.Context);
        }

        static void Authenticate(HttpContext http)
        {
            var cookie = Cookie == null ? null : http.Request.Cookies[CookieName(Cookie.AuthenticationType)];
            if (cookie == null || cookie.Value == "") return;
            try
            {
                var text = Encoding.UTF8.GetString(MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(cookie.Value), "OwinCookie"));
                var claims = text.Split('\n').Select(line => line.Split('\t')).Select(pair => new Claim(pair[0], pair[1]));
                http.User = new ClaimsPrincipal(new ClaimsIdentity(claims, Cookie.AuthenticationType));
            }
            catch (Exception) { }
        }

        static void End(HttpContext http)
        {
            var response = http.Response;
            if (response.StatusCode == 401 && Cookie != null && Cookie.LoginPath.Value != null)
            {
                response.ClearContent();
                response.StatusCode = 302;
                response.RedirectLocation = http.Request.ApplicationPath.TrimEnd('/') + Cookie.LoginPath.Value
                    + "?ReturnUrl=" + HttpUtility.UrlEncode(http.Request.RawUrl);
            }
            (http.Items[typeof(IOwinContext)] as IDisposable)?.Dispose();
        }

        public void Dispose() { }

        class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get { return properties; } }
        }

        class OwinContext : IOwinContext, IAuthenticationManager, IDisposable
        {
            readonly HttpContext http;
            readonly Dictionary<Type, object> objects = new Dictionary<Type, object>();

            public OwinContext(HttpContext http) { this.http = http; }

            public IAuthenticationManager Authentication { get { return this; } }

            public T Get<T>()
            {
                object value, factory;
                if (!objects.TryGetValue(typeof(T), out value) && properties.TryGetValue(typeof(T).FullName, out factory))
                    objects[typeof(T)] = value = ((Func<IOwinContext, object>)factory)(this);
                return (T)value;
            }

            public void SignIn(AuthenticationProperties props, params ClaimsIdentity[] identities)
            {
                foreach (var identity in identities)
                {
                    var text = string.Join("\n", identity.Claims.Select(c => c.Type + "\t" + c.Value));
                    var cookie = new HttpCookie(CookieName(identity.AuthenticationType),
                        HttpServerUtility.UrlTokenEncode(MachineKey.Protect(Encoding.UTF8.GetBytes(text), "OwinCookie"))) { HttpOnly = true };
                    if (props != null && props.IsPersistent) cookie.Expires = DateTime.Now.AddDays(14);
                    http.Response.Cookies.Add(cookie);
                }
            }

            public void SignOut(params string[] authenticationTypes)
            {
                foreach (var type in authenticationTypes)
                    http.Response.Cookies.Add(new HttpCookie(CookieName(type), "") { Expires = DateTime.Now.AddYears(-1) });
            }

            public void Dispose()
            {
                foreach (var value in objects.Values.OfType<IDisposable>()) value.Dispose();
            }
        }
    }
}
