/*
 * Tests the administrator's vehicle data: uploading a CSV, importing it, and listing, searching,
 * sorting, paging, showing and deleting the records. Most tests first import tests/vehicles.csv,
 * which replaces all records, so each test starts from the same six. The counts and values
 * asserted below are those of that file. Records wraps GetVehRecords, whose JSON carries total and
 * rows.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace zenridex.Tests;

public class VehicleTests
{
    /// <summary>
    /// VinA has three records, one for each of its options; VinC sorts last by VIN.
    /// </summary>
    const string VinA = "1FTEW1EP5JKA00001", VinC = "3VWDB7AJ5JM000003";

    static async Task<JsonElement> Records(Browser admin, params string[] pairs) => await admin.Post("Admin/GetVehRecords", pairs);

    [Fact]
    public async Task Upload_keeps_a_csv_and_refuses_other_files()
    {
        var admin = await Browser.Admin();
        // The upper-case extension is accepted, and the stored name ends in lower-case .csv.
        // File.Exists on the returned path needs the site to write to this machine's file system.
        var ok = await admin.Upload("Cars.CSV", Encoding.ASCII.GetBytes("a,b\n1,2\n"));
        Assert.Equal("ok", ok.GetProperty("result").GetString());
        Assert.EndsWith(".csv", ok.GetProperty("name").GetString());
        Assert.True(File.Exists(ok.GetProperty("path").GetString()));
        Assert.Equal("please upload a csv file", (await admin.Upload("cars.txt", Encoding.ASCII.GetBytes("a"))).GetProperty("msg").GetString());
        Assert.Equal("please upload a file", (await admin.Upload("cars.csv", [])).GetProperty("msg").GetString());
    }

    [Fact]
    public async Task Import_counts_then_replaces_all_records_and_deletes_the_file()
    {
        var admin = await Browser.Admin();
        var uploaded = await admin.Upload("vehicles.csv", File.ReadAllBytes("vehicles.csv"));
        var info = await admin.Post("Admin/GetImportInfo", "filename", "vehicles.csv", "filepath", uploaded.GetProperty("path").GetString());
        // GetImportInfo reports 24 columns and 7 rows for the file, while the table holds six
        // records after the import.
        Assert.Equal(24, info.GetProperty("col").GetInt32());
        Assert.Equal(7, info.GetProperty("row").GetInt32());
        // The import deletes its uploaded file.
        Assert.False(File.Exists(await admin.Import()));
        // A repeated import succeeds, and the total of six checked below shows that records are
        // replaced, not added.
        await admin.Import();
        var outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.Copy("vehicles.csv", outside);
        // A file outside the upload location is refused and left in place.
        Assert.Equal("fail", (await admin.Post("Admin/DoImportData", "filename", "vehicles.csv", "filepath", outside)).GetProperty("r").GetString());
        Assert.True(File.Exists(outside));
        File.Delete(outside);
        // A copy of the good file plus one row that has all 24 fields and a NUL inside the VIN.
        // Its import fails as a whole, so the six earlier records remain.
        var unsaved = await admin.Upload("bad.csv", Encoding.ASCII.GetBytes(File.ReadAllText("vehicles.csv") + "9,a,b,c,d,VIN\0X,2019,,,,,,,,,,,s,x,1,1,1,1,1\n"));
        Assert.Equal("fail", (await admin.Post("Admin/DoImportData", "filename", "bad.csv", "filepath", unsaved.GetProperty("path").GetString())).GetProperty("r").GetString());
        Assert.Equal(6, (await Records(admin)).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Import_reads_numbers_amounts_blanks_and_spaces()
    {
        var admin = await Browser.Admin();
        await admin.Import();
        var row = (await Records(admin, "sort", "veh_no", "order", "asc"))
            .GetProperty("rows")[0];
        // JsonElement.ToString gives a string's value or a number's raw text, so fields compare as
        // text whatever their JSON type.
        string Field(string name) => row.GetProperty(name).ToString();
        Assert.Equal("1", Field("veh_no"));
        Assert.Equal("2018", Field("year"));
        Assert.Equal("XLT SuperCrew", Field("trim"));
        // Amounts come back formatted as dollars with thousands separators, and negative amounts
        // are wrapped in a red span.
        Assert.Equal("$1,234", Field("price_retail"));
        Assert.Equal("<span style='color:red;'>-$1,234</span>", Field("cost"));
        Assert.Equal("<span style='color:red;'>-$500</span>", Field("profit"));
        // A blank lender cell comes back as an empty string.
        Assert.Equal("", Field("lender"));
        Assert.Equal("$900", Field("manheim"));
    }

    [Fact]
    public async Task Administrator_searches_sorts_and_pages_vehicle_records()
    {
        var admin = await Browser.Admin();
        await admin.Import();
        Assert.Equal("/Admin/ListVehData", await admin.RedirectOf("Admin/Index"));
        Assert.Contains("GetVehRecords", await admin.Page("Admin/ListVehData"));
        var found = await Records(admin, "field", "s_vin", "keyword", "JKA0");
        // JKA0 is a substring of VinA only, so it matches that vehicle's three records.
        Assert.Equal(3, found.GetProperty("total").GetInt32());
        Assert.All(found.GetProperty("rows").EnumerateArray(), r => Assert.Equal(VinA, r.GetProperty("vin").GetString()));
        Assert.Equal(VinC, (await Records(admin, "sort", "vin", "order", "desc")).GetProperty("rows")[0].GetProperty("vin").GetString());
        var page = await Records(admin, "sort", "veh_no", "order", "desc", "rows", "4", "page", "2");
        // Six records numbered 1 to 6, sorted descending in pages of four, give 6,5,4,3 and then
        // 2,1.
        Assert.Equal(new[] { 2, 1 }, page.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("veh_no").GetInt32()));
    }

    [Fact]
    public async Task Administrator_shows_and_deletes_a_record()
    {
        var admin = await Browser.Admin();
        await admin.Import();
        var id = (await Records(admin, "field", "s_vin", "keyword", VinC)).GetProperty("rows")[0].GetProperty("id").ToString();
        var record = await admin.Post("Admin/GetVehRecordById", "id", id);
        Assert.Equal("Navigation", record.GetProperty("option_name").GetString());
        Assert.Equal("$600", record.GetProperty("price_retail").GetString());
        Assert.Equal("ok", (await admin.Post("Admin/DelVehRecord", "id", id)).GetString());
        // A deleted id answers with an empty body, which Send turns into JSON null.
        Assert.Equal(JsonValueKind.Null, (await admin.Post("Admin/GetVehRecordById", "id", id)).ValueKind);
        Assert.Equal(5, (await Records(admin)).GetProperty("total").GetInt32());
    }
}
