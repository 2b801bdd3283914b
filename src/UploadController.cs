/*
 * Accepts a posted CSV file, saves it under ~/Upload/ with a tick-based name, and answers with
 * JSON whose result is "ok" or "err"; DelFile removes a file by path.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;

namespace zenridex.Controllers
{
    public class UploadController : Controller
    {
        [HttpPost]
        public JsonResult UploadFile(HttpPostedFileBase FileData)
        {
            if (FileData == null || FileData.ContentLength == 0)
                return Json(new { result = "err", msg = "please upload a file" });

            try
            {
                var ext = Path.GetExtension(FileData.FileName.ToLower());
                // The stored name is the current tick count plus the lowercased extension; the
                // client's own name is only echoed back.
                string newFileName = DateTime.Now.Ticks + ext;

                if (ext != ".csv")
                    return Json(new { result = "err", msg = "please upload a csv file" });
                
                var dirPath = Server.MapPath("~/Upload/");

                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);

                // On a clash, the clock is read again until the name is free.
                while (System.IO.File.Exists(Path.Combine(dirPath, newFileName)))
                    newFileName = DateTime.Now.Ticks + ext;

                FileData.SaveAs(Path.Combine(dirPath, newFileName));
                return Json(new { result = "ok", filename = FileData.FileName, name = newFileName, path = dirPath + newFileName });
            }
            catch (Exception e)
            {
                return Json(new { result = "err", msg = e.Message });
            }
        }

        public static void DelFile(string path)
        {
            // A missing path is a no-op.
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path); //删除文件
        }
    }
}
