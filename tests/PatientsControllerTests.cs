/*
 * Calls PatientsController directly with a fake HTTP context whose session is a dictionary, over a
 * freshly seeded archive. It checks the study search and its session memory, the edit form's
 * contents, and that every POST action validates the anti-forgery token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using FastPACSAdmin.Controllers;
using FastPACSAdmin.Models;
using Xunit;

namespace FastPACSAdmin.Tests
{
    public class PatientsControllerTests : Archive
    {
        /// <summary>
        /// Only the indexer is overridden, and a missing key reads as null; the base class throws
        /// NotImplementedException for every other member.
        /// </summary>
        private class Session : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public override object this[string name]
            {
                get { object value; return values.TryGetValue(name, out value) ? value : null; }
                set { values[name] = value; }
            }
        }

        /// <summary>
        /// Only Session is supplied; Request, Response and the rest throw, as the base class does.
        /// </summary>
        private class Context : HttpContextBase
        {
            private readonly Session session = new Session();

            public override HttpSessionStateBase Session
            {
                get { return session; }
            }
        }

        /// <summary>
        /// Each call builds a new context, so each controller starts with an empty session.
        /// </summary>
        private static PatientsController Controller()
        {
            var controller = new PatientsController();
            controller.ControllerContext = new ControllerContext(new Context(), new RouteData(), controller);
            return controller;
        }

        [Fact]
        public void StudiesRemembersTheLastSearchAndCutsTheListAt1000()
        {
            AddStudy("P1", "Smith^Ann", "19800131", "1.2.3", "20200101", "1.2.3.1");
            // 1001 extra studies of another patient push the total past the 1000-row cap.
            for (int i = 0; i < 1001; i++)
                Sql(Conquest, "INSERT INTO DICOMStudies VALUES (?,'','','Q1','Jones^Bob','19700505','20210202')", "2.1." + i);
            var controller = Controller();

            var found = (List<StudyModel>)((ViewResult)controller.Studies(new SearchModel() { PatientID = "P1" })).Model;
            // An empty search on the same controller still finds only P1's study, so the stored
            // search was reused.
            var again = (List<StudyModel>)((ViewResult)controller.Studies(new SearchModel())).Model;
            // A new controller has an empty session, so the same empty search lists every study
            // and hits the cap.
            var all = (ViewResult)Controller().Studies(new SearchModel());

            // The UID comes back in list form, with "-" in place of ".".
            Assert.Equal("1-2-3", found.Single().StudyInstanceUID);
            Assert.Equal("1-2-3", again.Single().StudyInstanceUID);
            Assert.Equal(1000, ((List<StudyModel>)all.Model).Count);
            Assert.Contains("limited to 1000 records", (string)all.ViewBag.Message);
        }

        [Fact]
        public void EditStudyFillsTheFormFromTheStudy()
        {
            AddStudy("P1", "Smith^Ann", "19800131", "1.2.3", "20200101", "1.2.3.1");

            var form = (StudyEditModel)((ViewResult)Controller().EditStudy("1-2-3")).Model;

            Assert.Equal("1-2-3", form.StudyInstanceUID);
            Assert.Equal("P1", form.PatientID);
            Assert.Equal("Smith^Ann", form.PatientName);
            Assert.Equal("Doctor^Old", form.ReferPhysi);
            Assert.Equal("Old description", form.StudyDescription);
            // The stored "19800131" reaches the form as 31 January 1980.
            Assert.Equal(new DateTime(1980, 1, 31), form.PatientDOB);
        }

        [Fact]
        public void EveryPostActionChecksTheAntiForgeryToken()
        {
            // The false argument means only attributes declared on each method itself count, not
            // inherited ones.
            var posts = typeof(PatientsController).GetMethods().Where(m => m.IsDefined(typeof(HttpPostAttribute), false)).ToList();

            // The count is fixed at two, so adding a POST action fails this test until the number
            // is changed.
            Assert.Equal(2, posts.Count);
            Assert.All(posts, m => Assert.True(m.IsDefined(typeof(ValidateAntiForgeryTokenAttribute), false), m.Name));
        }
    }
}
