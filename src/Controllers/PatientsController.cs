/*
 * An MVC controller whose actions each require an authorized user and let that user search, view,
 * edit and delete studies through Repository. Studies remembers the last non-empty search in
 * session, so a request with no criteria reruns it. Edit and delete posts return Repository's
 * string result as the response.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI.WebControls;
using FastPACSAdmin.Models;
using FastPACSAdmin.DAL;

namespace FastPACSAdmin.Controllers
{
  public class PatientsController : Controller
  {
    [Authorize]
    [OutputCache(Duration = 0, NoStore = true)]
    public ActionResult Studies(SearchModel searchParameters)
    {
      // When every criterion is null, the saved search is reused, and it is null if none was
      // stored; otherwise the new criteria replace it.
      if (searchParameters == null ||
        ((searchParameters.PatientDOB == null) &&
         (searchParameters.PatientID == null) &&
          (searchParameters.PatientName == null) &&
          (searchParameters.StudyDate == null)))
      {
        searchParameters = Session["searchParameters"] as SearchModel;
      }
      else
      {
        Session["searchParameters"] = searchParameters;
      }
      ViewBag.Message = "";
      var studies = Repository.GetAllStudies(searchParameters);
      // For example, 1500 results drop 500 entries from index 1000, keeping the first 1000.
      if (studies.Count > 1000)
      {
        studies.RemoveRange(1000, studies.Count-1000);
        ViewBag.Message = "Result set is too large and has been limited to 1000 records. Please click 'Find another study' and make search parameters more precisely.";
      }
      return View(studies);
    }

    [Authorize]
    public ActionResult Search()
    {
      Session["cache"] = "NO";
      return View(new SearchModel());
    }

    [Authorize]
    public ActionResult EditPatient(string id)
    {
      return View();
    }

    [Authorize]
    public ActionResult EditStudy(string id)
    {
      Session["cache"] = "YES";
      // Filtering with null criteria, then matching the id; study is null when nothing matches.
      var study = Repository.GetAllStudies(null).Where(x => x.StudyInstanceUID == id).FirstOrDefault();
      StudyEditModel saveModel = StudyEdit.GenerateEditFromStudyModel(study);
      return View(saveModel);
    }

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public string EditStudy(StudyEditModel saveModel)
    {
      return Repository.EditStudyDGate(saveModel);
    }

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public string DeleteStudy(string id)
    {
      return Repository.DeleteStudyDGate(id);
    }
  }
}
