using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Linq.Expressions;

namespace zenridex.Models
{
    public class vidbEntities : DbContext
    {
        public vidbEntities() : base("name=vidbEntities") { }

        public virtual DbSet<vi_userprofiles> vi_userprofiles { get; set; }
        public virtual DbSet<vi_VehRecords> vi_VehRecords { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    [Table("AspNetUsers")]
    public class AspNetUser
    {
        public string Id { get; set; }
        public string UserName { get; set; }
    }

    public class vi_userprofiles
    {
        public int id { get; set; }
        public string UserId { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string phone { get; set; }
        public string address { get; set; }
        public DateTime? createdat { get; set; }
        public string RoleName { get; set; }

        [ForeignKey("UserId")]
        public virtual AspNetUser AspNetUser { get; set; }
    }

    public class vi_VehRecords
    {
        public int id { get; set; }
        public int? veh_no { get; set; }
        public string datasource { get; set; }
        public string datatype { get; set; }
        public string cost_category { get; set; }
        public string datatype_nbr { get; set; }
        public string vin { get; set; }
        public int? year { get; set; }
        public string make { get; set; }
        public string model_from_invoice { get; set; }
        public string equip_pkg { get; set; }
        public string model { get; set; }
        public string trim { get; set; }
        public string trim_short { get; set; }
        public string engine { get; set; }
        public string transmission { get; set; }
        public string drivetrain { get; set; }
        public string package_code { get; set; }
        public string included { get; set; }
        public string option_name { get; set; }
        public decimal? price_retail { get; set; }
        public decimal? cost { get; set; }
        public decimal? profit { get; set; }
        public decimal? lender { get; set; }
        public decimal? manheim { get; set; }
    }

    // Not derived from vi_VehRecords: EF would then take it for an entity of that table.
    public class VinRecViewModel
    {
        public int id { get; set; }
        public int? veh_no { get; set; }
        public string datasource { get; set; }
        public string datatype { get; set; }
        public string cost_category { get; set; }
        public string datatype_nbr { get; set; }
        public string vin { get; set; }
        public int? year { get; set; }
        public string make { get; set; }
        public string model_from_invoice { get; set; }
        public string equip_pkg { get; set; }
        public string model { get; set; }
        public string trim { get; set; }
        public string trim_short { get; set; }
        public string engine { get; set; }
        public string transmission { get; set; }
        public string drivetrain { get; set; }
        public string package_code { get; set; }
        public string included { get; set; }
        public string option_name { get; set; }
        public decimal? price_retail { get; set; }
        public decimal? cost { get; set; }
        public decimal? profit { get; set; }
        public decimal? lender { get; set; }
        public decimal? manheim { get; set; }

        public List<VehStandardOptionModel> options_s { get; set; }
        public List<VehOptionalOptionModel> options_o { get; set; }
    }

    public class VehStandardOptionModel
    {
        public string option_name { get; set; }
    }

    public class VehOptionalOptionModel
    {
        public string option_name { get; set; }
    }

    public static class QueryableExtensions
    {
        // Sorts by the member of that name, ascending or descending.
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string member, bool ascending)
        {
            var m = Expression.Parameter(typeof(T), "m");
            var key = Expression.PropertyOrField(m, member);
            return query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), ascending ? "OrderBy" : "OrderByDescending",
                new[] { typeof(T), key.Type }, query.Expression, Expression.Quote(Expression.Lambda(key, m))));
        }
    }
}
