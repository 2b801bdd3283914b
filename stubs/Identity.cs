// Stand-in for ASP.NET Identity 2 (Microsoft.AspNet.Identity, .EntityFramework, .Owin), which no
// registry here serves: users, roles, salted PBKDF2 passwords, lockout and reset tokens over the
// AspNet* tables through EF6, with only the members that the site calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Security;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public IdentityUser() { Id = Guid.NewGuid().ToString(); Roles = new List<IdentityUserRole>(); }
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
        public bool LockoutEnabled { get; set; }
        public DateTime? LockoutEndDateUtc { get; set; }
        public int AccessFailedCount { get; set; }
        public virtual ICollection<IdentityUserRole> Roles { get; set; }
    }

    public class IdentityRole
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class IdentityUserRole
    {
        public string UserId { get; set; }
        public string RoleId { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString, bool throwIfV1Schema) : base(nameOrConnectionString) { }
        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<IdentityRole> Roles { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TUser>().ToTable("AspNetUsers").HasMany(u => u.Roles).WithRequired().HasForeignKey(r => r.UserId);
            modelBuilder.Entity<IdentityRole>().ToTable("AspNetRoles");
            modelBuilder.Entity<IdentityUserRole>().ToTable("AspNetUserRoles").HasKey(r => new { r.UserId, r.RoleId });
        }
    }

    public class UserStore<TUser> where TUser : IdentityUser
    {
        public UserStore(DbContext context) { Context = (IdentityDbContext<TUser>)context; }
        public IdentityDbContext<TUser> Context { get; private set; }
    }

    public class RoleStore<TRole> where TRole : IdentityRole
    {
        public RoleStore(DbContext context) { Context = context; }
        public DbContext Context { get; private set; }
    }
}

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public static readonly IdentityResult Success = new IdentityResult(new string[0]);
        public IdentityResult(params string[] errors) { Errors = errors; }
        public IEnumerable<string> Errors { get; private set; }
        public bool Succeeded { get { return !Errors.Any(); } }
        internal static IdentityResult Of(List<string> errors) { return errors.Count == 0 ? Success : new IdentityResult(errors.ToArray()); }
    }

    public class PasswordValidator
    {
        public int RequiredLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }

        public List<string> Validate(string password)
        {
            var errors = new List<string>();
            password = password ?? "";
            if (password.Length < RequiredLength) errors.Add("Passwords must be at least " + RequiredLength + " characters.");
            if (RequireDigit && !password.Any(char.IsDigit)) errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && !password.Any(char.IsLower)) errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            return errors;
        }
    }

    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";
    }

    public static class IdentityExtensions
    {
        public static string GetUserId(this IIdentity identity)
        {
            var claim = (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier);
            return claim == null ? null : claim.Value;
        }
    }

    public class UserManager<TUser> : IDisposable where TUser : IdentityUser
    {
        readonly IdentityDbContext<TUser> db;

        public UserManager(UserStore<TUser> store) { db = store.Context; PasswordValidator = new PasswordValidator { RequiredLength = 6 }; }

        public PasswordValidator PasswordValidator { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }

        public TUser FindById(string userId) { return db.Users.FirstOrDefault(u => u.Id == userId); }
        public TUser FindByName(string userName) { return db.Users.FirstOrDefault(u => u.UserName == userName); }

        public TUser Find(string userName, string password)
        {
            var user = FindByName(userName);
            return user != null && CheckPassword(user, password) ? user : null;
        }

        public bool IsInRole(string userId, string role) { return GetRoles(userId).Contains(role); }

        public IList<string> GetRoles(string userId)
        {
            return db.Roles.Where(r => db.Set<IdentityUserRole>().Any(ur => ur.UserId == userId && ur.RoleId == r.Id)).Select(r => r.Name).ToList();
        }

        public IdentityResult Create(TUser user, string password)
        {
            var errors = NameErrors(user);
            errors.AddRange(PasswordValidator.Validate(password));
            if (errors.Count > 0) return IdentityResult.Of(errors);
            user.PasswordHash = HashPassword(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            user.LockoutEnabled = UserLockoutEnabledByDefault;
            db.Users.Add(user);
            db.SaveChanges();
            return IdentityResult.Success;
        }

        public IdentityResult Update(TUser user)
        {
            var errors = NameErrors(user);
            if (errors.Count == 0) db.SaveChanges();
            return IdentityResult.Of(errors);
        }

        public IdentityResult Delete(TUser user)
        {
            db.Users.Remove(user);
            db.SaveChanges();
            return IdentityResult.Success;
        }

        public IdentityResult AddToRole(string userId, string role)
        {
            var found = db.Roles.FirstOrDefault(r => r.Name == role);
            if (found == null) return new IdentityResult("Role " + role + " does not exist.");
            FindById(userId).Roles.Add(new IdentityUserRole { UserId = userId, RoleId = found.Id });
            db.SaveChanges();
            return IdentityResult.Success;
        }

        public IdentityResult SetLockoutEnabled(string userId, bool enabled)
        {
            FindById(userId).LockoutEnabled = enabled;
            db.SaveChanges();
            return IdentityResult.Success;
        }

        public IdentityResult ChangePassword(string userId, string currentPassword, string newPassword)
        {
            var user = FindById(userId);
            if (user == null || !CheckPassword(user, currentPassword)) return new IdentityResult("Incorrect password.");
            return SetPassword(user, newPassword);
        }

        // The token protects the user's id and current security stamp; a reset renews the stamp, so
        // a token serves one user once.
        public string GeneratePasswordResetToken(string userId)
        {
            var user = FindById(userId);
            return Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(user.Id + "|" + user.SecurityStamp), "ResetPassword"));
        }

        public IdentityResult ResetPassword(string userId, string token, string newPassword)
        {
            var user = FindById(userId);
            try
            {
                if (user != null && Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(token), "ResetPassword")) == user.Id + "|" + user.SecurityStamp)
                    return SetPassword(user, newPassword);
            }
            catch (Exception) { }
            return new IdentityResult("Invalid token.");
        }

        public bool CheckPassword(TUser user, string password)
        {
            var stored = Convert.FromBase64String(user.PasswordHash ?? "");
            if (stored.Length != 48 || password == null) return false;
            using (var kdf = new Rfc2898DeriveBytes(password, stored.Take(16).ToArray(), 1000))
                return kdf.GetBytes(32).SequenceEqual(stored.Skip(16));
        }

        public bool IsLockedOut(TUser user)
        {
            return user.LockoutEnabled && user.LockoutEndDateUtc > DateTime.UtcNow;
        }

        // Counts a failed password; the count that reaches the limit locks the account and starts over.
        public void AccessFailed(TUser user)
        {
            if (++user.AccessFailedCount >= MaxFailedAccessAttemptsBeforeLockout)
            {
                user.LockoutEndDateUtc = DateTime.UtcNow + DefaultAccountLockoutTimeSpan;
                user.AccessFailedCount = 0;
            }
            db.SaveChanges();
        }

        public void ResetAccessFailedCount(TUser user)
        {
            user.AccessFailedCount = 0;
            db.SaveChanges();
        }

        public ClaimsIdentity CreateIdentity(TUser user, string authenticationType)
        {
            var identity = new ClaimsIdentity(authenticationType);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            foreach (var role in GetRoles(user.Id)) identity.AddClaim(new Claim(ClaimTypes.Role, role));
            return identity;
        }

        IdentityResult SetPassword(TUser user, string password)
        {
            var errors = PasswordValidator.Validate(password);
            if (errors.Count > 0) return IdentityResult.Of(errors);
            user.PasswordHash = HashPassword(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            db.SaveChanges();
            return IdentityResult.Success;
        }

        List<string> NameErrors(TUser user)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(user.UserName)) errors.Add("Name cannot be null or empty.");
            else if ((FindByName(user.UserName) ?? user).Id != user.Id) errors.Add("Name " + user.UserName + " is already taken.");
            return errors;
        }

        static string HashPassword(string password)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, 16, 1000))
                return Convert.ToBase64String(kdf.Salt.Concat(kdf.GetBytes(32)).ToArray());
        }

        public void Dispose() { }
    }

    public class RoleManager<TRole> : IDisposable where TRole : IdentityRole
    {
        public RoleManager(RoleStore<TRole> store) { }
        public void Dispose() { }
    }
}

namespace Microsoft.AspNet.Identity.Owin
{
    public enum SignInStatus { Success, LockedOut, RequiresVerification, Failure }

    public class IdentityFactoryOptions<T> { }

    public static class OwinContextExtensions
    {
        public static T GetUserManager<T>(this IOwinContext context) { return context.Get<T>(); }
    }

    public class SignInManager<TUser, TKey> : IDisposable where TUser : IdentityUser
    {
        public SignInManager(UserManager<TUser> userManager, IAuthenticationManager authenticationManager)
        {
            UserManager = userManager;
            AuthenticationManager = authenticationManager;
        }

        public UserManager<TUser> UserManager { get; private set; }
        public IAuthenticationManager AuthenticationManager { get; private set; }

        public SignInStatus PasswordSignIn(string userName, string password, bool isPersistent, bool shouldLockout)
        {
            var user = UserManager.FindByName(userName);
            if (user == null) return SignInStatus.Failure;
            if (UserManager.IsLockedOut(user)) return SignInStatus.LockedOut;
            if (UserManager.CheckPassword(user, password))
            {
                UserManager.ResetAccessFailedCount(user);
                AuthenticationManager.SignIn(new AuthenticationProperties { IsPersistent = isPersistent },
                    UserManager.CreateIdentity(user, DefaultAuthenticationTypes.ApplicationCookie));
                return SignInStatus.Success;
            }
            if (shouldLockout)
            {
                UserManager.AccessFailed(user);
                if (UserManager.IsLockedOut(user)) return SignInStatus.LockedOut;
            }
            return SignInStatus.Failure;
        }

        public void Dispose() { }
    }
}
