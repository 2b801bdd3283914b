// Stand-in for BotDetect's MVC captcha (BotDetect.Web.UI.Mvc), which no registry here serves: each
// instance draws a random code kept server-side and shown as plain text instead of an image;
// Validate checks it case-insensitively and lets each code be tried once.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;

namespace BotDetect.Web.UI.Mvc
{
    public class MvcCaptcha
    {
        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public MvcCaptcha(string captchaId)
        {
            CaptchaId = captchaId;
            CurrentInstanceId = Guid.NewGuid().ToString("N");
            var bytes = new byte[5];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            Code = new string(bytes.Select(b => Letters[b % Letters.Length]).ToArray());
            HttpRuntime.Cache.Insert(Key(captchaId, CurrentInstanceId), Code, null, DateTime.UtcNow.AddMinutes(20), Cache.NoSlidingExpiration);
        }

        public string CaptchaId { get; private set; }
        public string CurrentInstanceId { get; private set; }
        public string Code { get; private set; }

        public static bool Validate(string captchaId, string userInput, string instanceId)
        {
            var code = HttpRuntime.Cache.Remove(Key(captchaId, instanceId)) as string;
            return code != null && string.Equals(code, userInput, StringComparison.OrdinalIgnoreCase);
        }

        static string Key(string captchaId, string instanceId) { return "captcha:" + captchaId + ":" + instanceId; }
    }
}
