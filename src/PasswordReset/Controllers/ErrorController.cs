using System.Web;
using System.Web.Mvc;

namespace PasswordReset.Controllers
{
    /// <summary>
    /// Serves errors.
    /// </summary>
    public class ErrorController : Controller
    {
        /// <summary>
        /// Returns the action to display service unavailable error.
        /// </summary>
        /// <returns>The action to display service unavailable error.</returns>
        public ActionResult ServiceUnavailable()
        {
            // View() with no name renders the view named after the action, so renaming any action
            // here also requires renaming its view file.
            return View();
        }
        /// <summary>
        /// Returns the action to display the licensing notification page.
        /// </summary>
        public ActionResult LicensingNotification()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display the build mismatch error.
        /// </summary>
        public ActionResult BuildMismatch()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display account locked out error.
        /// </summary>
        /// <returns>The action to display account locked out error.</returns>
        public ActionResult SessionLockedOut()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display enrollment error.
        /// </summary>
        /// <returns>The action to display enrollment error.</returns>
        public ActionResult EnrollmentError()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display verification policy error.
        /// </summary>
        /// <returns>The action to display verification policy error.</returns>
        public ActionResult VerificationPolicyError()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display generic error.
        /// </summary>
        /// <returns>The action to display generic error.</returns>
        public ActionResult GenericError()
        {
            return View();
        }

        /// <summary>
        /// Returns the action to display error when a reset operation fails.
        /// </summary>
        /// <returns>The action to display error when a reset operation fails.</returns>
        public ActionResult GenericResetError()
        {
            return View();
        }
    }
}
