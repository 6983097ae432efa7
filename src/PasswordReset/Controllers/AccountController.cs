/*
 * Runs a multi-step account reset in an ASP.NET MVC controller. The GET Index loads portal
 * settings into session and checks licence and build. The POST Index resolves the typed username
 * to one enrolled row: it tries the exact name first, then a principal-name lookup, then
 * configured domain prefixes. RedirectByVerificationMethod renders the view for that user's
 * verification code, and each Login* action (and SendPasscode) sets Session["VerifiedUsername"] on
 * success, which IsVerified requires before ResetPassword or ResetAccount act. The model moves
 * between steps through TempData["model"], misses build up in Session["LockOutCount"], and most
 * failures are written to DebugInfo before an Error redirect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SelfServiceModel;
using PasswordReset.Models;
using System.Net;
using System.Net.Sockets;
using APIWrapper;
using System.Text;

namespace PasswordReset.Controllers
{
    /// <summary>
    /// State between actions lives in session keys, TempData["model"] and the
    /// ResetPortalLoginDomain cookie, not in fields, since MVC builds a new controller instance for
    /// each request by default. The two string fields are only audit labels that helpers overwrite
    /// during a request.
    /// </summary>
    public class AccountController : Controller
    {
        /// <summary>
        /// Every database query, audit insert and verification call below goes through this proxy;
        /// it is set once in the constructor and never reassigned.
        /// </summary>
        private readonly ProxyPasswordReset pObject;
        /// <summary>
        /// Mutable audit label: the helper methods and several Index branches overwrite it before
        /// passing it to the audit calls, so its value depends on which of them ran last in the
        /// current request.
        /// </summary>
        private string AuditActivityIdentify = "Identification";
        /// <summary>
        /// Label for enrollment and verification-policy audit rows; the Index branches set it to
        /// "Enrollment Error" or "Verification Error" right before each use, so its initial value
        /// is only a default.
        /// </summary>
        private string AuditActivityError = "Enrollment Error";

        public AccountController()
        {
            // One proxy per controller instance, so no proxy held in this field is shared between
            // requests.
            pObject = new ProxyPasswordReset();
        }

        /// <summary>
        /// Landing page for identification. It fills session with values that later actions read:
        /// the lockout limit, the bad-password mode, PwnedCheck, the exit button and the
        /// domain-list flag. If the flag is set, it also builds the domain drop-down. It then
        /// applies the licence, registration and build checks in that order; the first failing
        /// check picks the Error action, and any exception ends at GenericError.
        /// </summary>
        [HttpGet]
        public ActionResult Index()
        {
            var model = new ResetModel();
            // Reused for every SQL text in this action, including the DebugInfo insert in the
            // catch, so each use clears it first.
            var sqlstring = new StringBuilder();

            try
            {
                // Get Url Parameters to check if the Show Exit Button is to be shown on the Complete Password Change Page
                if (Request.QueryString["ShowExitButton"] != null)
                {
                    // Any value of the ShowExitButton parameter, including an empty one, counts as
                    // present. Only its absence gives false here, and the settings loop below may
                    // still turn that false into true.
                    Session["ShowExitButton"] = true;
                }
                else
                {
                    Session["ShowExitButton"] = false;
                }

                // Set Invalid Login Counter to 0 for a new session; a reload keeps the count
                Session["LockOutCount"] = Session["LockOutCount"] ?? 0;

                // Get Settings Data from the Dabatase
                sqlstring.AppendFormat("Select * from PR_SystemSettings");
                // Each returned row is applied in turn to the same session keys, so with several
                // rows the last row's values are left in session. With no rows, none of the keys
                // below are written and model.ShowDomainList keeps its default.
                var SystemSettings = pObject.GetAllSystemSettings(sqlstring.ToString());

                if (SystemSettings.Count > 0)
                {
                    for (var i = 0; i < SystemSettings.Count; i++)
                    {
                        // Validate Brute Force Attacks
                        Session["PasswordResetBruteForceLockout"] = Convert.ToInt32(SystemSettings[i].BruteForceAttempts);

                        // Assign Variables for Version Check
                        Session["PasswordResetBuildNo"] = Convert.ToInt16(SystemSettings[i].BuildNo);
                        // Compared after the loop with the database BuildNo stored just above; any
                        // difference sends the user to BuildMismatch.
                        Session["PasswordResetPortalAppBuildNo"] = Convert.ToInt16("8627");

                        // Assign Variables for Look & Feel Settings
                        Session["BackgroundImage"] = SystemSettings[i].BackgroundImage == null ? "" : SystemSettings[i].BackgroundImage.ToString();
                        // Null columns are stored as empty strings, so a later ToString on these
                        // session keys does not meet null.
                        Session["CssStyle"] = SystemSettings[i].CSSFile == null ? "" : SystemSettings[i].CSSFile.ToString();
                        Session["EnrollmentError"] = SystemSettings[i].EnrollmentError == null ? "" : SystemSettings[i].EnrollmentError.ToString();
                        Session["SubscriptionError "] = SystemSettings[i].SubscriptionError == null ? "" : SystemSettings[i].SubscriptionError.ToString();
                        Session["VerificationPolicyError "] = SystemSettings[i].VerificationPolicyError == null ? "" : SystemSettings[i].VerificationPolicyError.ToString();
                        Session["LogoFileName"] = SystemSettings[i].LogoFileName == null ? "" : SystemSettings[i].LogoFileName.ToString();

                        // False when the column is null, otherwise the column converted to bool.
                        // QueryBadPassword reads it to choose between substring and whole-string
                        // matching.
                        Session["UseRegExMatchingBadPasswords"] = SystemSettings[i].UseRegExMatchingBadPasswords != null && Convert.ToBoolean(SystemSettings[i].UseRegExMatchingBadPasswords);

                        // Read by ResetPassword: when this is true the bad-password list is not
                        // consulted there; when false, or when the key is absent, QueryBadPassword
                        // must pass.
                        Session["PwnedCheck"] = SystemSettings[i].PwnedCheck != null && Convert.ToBoolean(SystemSettings[i].PwnedCheck);

                        // Show Domain Drop Down List
                        model.ShowDomainList = SystemSettings[i].ShowDomainList;

                        // Hide Exit Button - if clicking on the Exit button will redirect to an External website (i.e the Exit Button will be a Forgot My Password button)
                        Session["ExitReturnURL"] = SystemSettings[i].ExitReturnURL == null ? "" : HttpUtility.HtmlEncode(SystemSettings[i].ExitReturnURL.ToString());
                        // Only applies when the query string did not ask for the button; a
                        // configured ExitReturnURL then turns it on. So the button is off only
                        // when both the parameter is missing and the URL setting is empty. For
                        // example, no parameter plus a non-empty URL gives true.
                        if ((Session["ShowExitButton"]).ToString().ToLower() == "false")
                        {
                            if ((Session["ExitReturnURL"]).ToString() == "")
                            {
                                Session["ShowExitButton"] = false;
                            }
                            else
                            {
                                Session["ShowExitButton"] = true;
                            }
                        }

                        // Set this Session Variable up if needed
                        Session["ShowDomainList"] = model.ShowDomainList;
                        // The domain list is rebuilt inside the loop, once for each settings row
                        // that has the flag set; the last build is the one the view receives.
                        if (model.ShowDomainList)
                        {
                            sqlstring.Clear();
                            // Rows with a null or empty DomainLabel fall back to their NetBIOS
                            // name as the label, so every drop-down entry has display text.
                            sqlstring.AppendFormat("SELECT ADDomainNetBIOS,CASE WHEN DomainLabel IS NULL OR DomainLabel='' THEN ADDomainNetBIOS ELSE DomainLabel END AS DomainLabel FROM [dbo].[PR_ADDomains]");
                            var addomains = pObject.GetADDomains(sqlstring.ToString());

                            var domainsList = new List<KeyValuePair<string, string>>();

                            for (var r = 0; r < addomains.Count; r++)
                            {
                                // The key is the NetBIOS name and the value is the label shown in
                                // the list.
                                domainsList.Add(new KeyValuePair<string, string>(addomains[r].ADDomainNetBIOS, addomains[r].DomainLabel));
                            }

                            model.DomainList = domainsList;

                            var selectedADDomainNetBIOS = "";
                            // Preselects the domain that a successful POST Index stored under
                            // ADDomainNetBIOS in this cookie; without the cookie the selection is
                            // an empty string.
                            var cookie = Request.Cookies["ResetPortalLoginDomain"];
                            if (cookie != null)
                            {
                                selectedADDomainNetBIOS = cookie["ADDomainNetBIOS"];
                                ViewData["SelectedDomain"] = selectedADDomainNetBIOS;
                            }
                            else
                            {
                                ViewData["SelectedDomain"] = "";
                            }
                        }
                    }
                }

                const int left = 1;
                // Both licence calls are passed 1. A false from CheckLicense goes to
                // ServiceUnavailable before the registration check is even made; a false from
                // RegistrationKeyNoLicenses goes to LicensingNotification.
                if (!pObject.CheckLicense(left))
                {
                    return RedirectToAction("ServiceUnavailable", "Error");
                }
                if (!pObject.RegistrationKeyNoLicenses(1))
                {
                    return RedirectToAction("LicensingNotification", "Error");
                }
                // Guarded by the row count because the build numbers are written to session only
                // inside the settings loop. With rows present, both Int16 values are compared as
                // strings, and any difference ends at BuildMismatch.
                if (SystemSettings.Count > 0 && Session["PasswordResetPortalAppBuildNo"].ToString() != Session["PasswordResetBuildNo"].ToString())
                {
                    return RedirectToAction("BuildMismatch", "Error");
                }
            }
            catch (Exception ex)
            {
                // The message and inner exception are kept in session, so they persist past the
                // redirect. GenericErrorInner is left unchanged when there is no inner exception.
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null) Session["GenericErrorInner"] = ex.InnerException;

                //Build the SQL string to record the error in the [DebugInfo] Table
                sqlstring.Clear();
                string error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                // Removes ampersands and line breaks and doubles single quotes so the text fits
                // inside the quoted VALUES literal; for example, it's becomes it''s.
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                // The timestamp is local DateTime.Now rendered as yyyy-MM-ddTHH:mm:ss.fff with a
                // literal Z appended; Category and EventType are fixed strings, the same in every
                // DebugInfo insert in this controller.
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");

                //Insert the record in the [DebugInfo] Table
                try
                {
                    // If the log insert itself throws, the user still reaches GenericError; the
                    // original error is then kept only in the session keys set above.
                    pObject.InsertRecordInDB(sqlstring.ToString());
                }
                catch (Exception)
                {
                    return RedirectToAction("GenericError", "Error");
                }

                return RedirectToAction("GenericError", "Error");
            }
            // The view receives ShowDomainList and DomainList on the model; every other setting
            // loaded above travels in session.
            return View(model);
        }

        /// <summary>
        /// Resolves the posted username to exactly one enrollment row and hands off to that user's
        /// verification view. Duplicate rows re-render Index with a message. Users who are not
        /// enrolled, or who have no verification policy, go to Error actions. Names that cannot be
        /// found count toward the session lockout, which sends the user to SessionLockedOut once it
        /// passes the configured limit.
        /// </summary>
        [HttpPost]
        public ActionResult Index(ResetModel model)
        {
            var sqlstring = new StringBuilder();

            var AuditActivityText = "";
            var username = "";

            if (model.Username != "" && model.Username != null)
            {
                //Take back the username in its original string without domain
                username = model.Username;

                //Adds the Domain back into the Username variable 
                if (!string.IsNullOrEmpty(model.DomainName))
                {
                    model.Username = model.DomainName + "\\" + model.Username;
                }

                // Check if the user enrolled in the Password Reset Portal
                List<EnrollmentModel> EnrollmentCheckCount = pObject.CheckEnrollmentByUserID(model.Username);

                // No exact UserID match, so the principal-name lookup is tried. With a domain
                // chosen, the domain plus a trailing backslash and the bare name are passed
                // separately; otherwise only the bare name is passed.
                if (EnrollmentCheckCount.Count == 0)
                {
                    //If user last logged in with another domain and select that today
                    //Get the user principal name to find the user with the domain to get the username from the database of the right format
                    sqlstring.Clear();
                    if (!string.IsNullOrEmpty(model.DomainName))
                    {
                        EnrollmentCheckCount = pObject.CheckEnrollmentByUserIDAndUserPrincipalName(model.DomainName + "\\", username);
                    }
                    else
                    {
                        EnrollmentCheckCount = pObject.CheckEnrollmentByUserPrincipalName(username);
                    }
                    if (EnrollmentCheckCount.Count > 0)
                    {
                        // Adopts the stored UserID so that later lookups and audits use the
                        // database spelling. If that ID has no backslash but a domain was chosen,
                        // the domain is prefixed next.
                        if (!string.IsNullOrEmpty(EnrollmentCheckCount[0].UserID))
                        {
                            model.Username = EnrollmentCheckCount[0].UserID;
                        }
                        if (!string.IsNullOrEmpty(model.DomainName) && model.Username.IndexOf('\\') == -1)
                        {
                            model.Username = model.DomainName + "\\" + model.Username;
                        }

                        // Clears the posted values so a re-rendered view shows the rewritten
                        // Username; MVC HTML helpers prefer ModelState values over model
                        // properties.
                        ModelState.Clear();
                    }
                }

                // Check if the user put in a domain with their username
                if (EnrollmentCheckCount.Count == 0 && model.Username.IndexOf('\\') == -1)
                {
                    // Get a list of AD Domains for this installation, so we can do a check of the Username against the Domain 
                    sqlstring.Clear();
                    // Reached when neither lookup matched and the name still has no backslash;
                    // every configured domain is then tried as a prefix.
                    sqlstring.AppendFormat("Select * from PR_ADDomains");
                    var addomains = pObject.GetADDomains(sqlstring.ToString());

                    if (addomains.Count > 0)
                    {
                        sqlstring.Clear();

                        var matches = 0;
                        var adDomainNetBIOS = "";

                        var returnList = new List<EnrollmentModel>();

                        // Check if more than 1 user found during this process - currently limiting search the Password Reset Portal Database only, and not searching Active Directory
                        if (addomains.Count >= 1)
                        {
                            for (var i = 0; i < addomains.Count; i++)
                            {
                                // One enrollment query per configured domain, so the number of
                                // lookups grows with the domain count.
                                var result = pObject.CheckEnrollmentByUserID(addomains[i].ADDomainNetBIOS + "\\" + model.Username);
                                if (result.Count > 0)
                                {
                                    returnList = result;
                                    matches++;
                                    adDomainNetBIOS = addomains[i].ADDomainNetBIOS;
                                }
                            }
                        }

                        // Two or more domains know the bare name, so it cannot be resolved. The
                        // attempt is audited through both audit calls and Index is re-rendered
                        // without the model; the lockout count is not changed.
                        if (matches > 1)
                        {
                            ViewBag.ErrorMessage = "Duplicate user found. Please use format domain\\username";

                            sqlstring.Clear();
                            AuditActivityText = "Username of " + model.Username.ToLower() + " could not pass the Verification Screen as duplicate users were found";
                            AuditActivityIdentify = "Identification Failed";

                            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, model.Username.ToLower());
                            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");

                            return View("Index");
                        }

                        // Exactly one domain matched, since the duplicate case already returned.
                        // With no match the code leaves this block, and the
                        // EnrollmentCheckCount.Count == 0 check below counts the attempt as a
                        // miss.
                        if (returnList.Count > 0)
                        {
                            // Now start the check if the user is enrolled
                            model.Username = adDomainNetBIOS + "\\" + model.Username;
                            model.FirstName = returnList[0].FirstName;
                            model.Surname = returnList[0].Surname;
                            model.AuthAnvilUsername = returnList[0].AuthAnvilUsername;
                            model.RADIUSUserName = returnList[0].RADIUSUserName;

                            // Enrolled goes through Convert.ToBoolean, so a null value reads as
                            // false and takes the EnrollmentError path.
                            if (!Convert.ToBoolean(returnList[0].Enrolled))
                            {
                                AuditActivityText = "User " + returnList[0].FirstName + " " + returnList[0].Surname + "(" + model.Username + ") found in database, but cannot use Password Reset due to the user not completing the enrollment process";
                                AuditActivityError = "Enrollment Error";
                                pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), returnList[0].FirstName, returnList[0].Surname);
                                return RedirectToAction("EnrollmentError", "Error");
                            }

                            // Check to see if the user has a Verification Policy assigned for later on
                            var verificationMethod = pObject.QueryVerificationPolicyForUser(model.Username);
                            // A method code of 0 means no policy is assigned and leads to
                            // VerificationPolicyError; any other value goes on to
                            // RedirectByVerificationMethod.
                            if (verificationMethod == 0)
                            {
                                AuditActivityError = "Verification Error";
                                AuditActivityText = "User " + returnList[0].FirstName + " " + returnList[0].Surname + " (" + model.Username + ") does not have a Verification Policy assigned to their account.";
                                pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), returnList[0].FirstName, returnList[0].Surname);
                                return RedirectToAction("VerificationPolicyError", "Error");
                            }

                            model.VerificationMethod = verificationMethod;

                            // Audit Record Update - Identity Successfull
                            AddAuditRecordIdentitySuccessfull(model.Username, returnList[0].FirstName, returnList[0].Surname);

                            // In this branch no domain was chosen, because a chosen domain would
                            // have added a backslash. The cookie therefore stores an empty
                            // DomainName, and the next GET preselects nothing.
                            if (Convert.ToBoolean(Session["ShowDomainList"]))
                            {
                                //To try caching the value for the next time the user logs in - Needs to be a cookie
                                HttpCookie myCookie = new HttpCookie("ResetPortalLoginDomain");
                                myCookie["ADDomainNetBIOS"] = model.DomainName;
                                // Expires one month from now; because the cookie is marked Secure,
                                // browsers send it back only over HTTPS.
                                myCookie.Expires = DateTime.Now.AddMonths(1);
                                myCookie.Secure = true;
                                Response.Cookies.Add(myCookie);
                            }

                            return RedirectByVerificationMethod(model.VerificationMethod, model);
                        }
                    }
                    else
                    {
                        // No domains are configured, so the bare name cannot be qualified and the
                        // attempt counts toward the lockout. With BruteForceAttempts set to 3, the
                        // fourth miss in a session makes the count 4, which is over 3 and
                        // redirects to SessionLockedOut.
                        Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                        if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                        {
                            AddAuditRecordAccountLocked(model.Username);
                            return RedirectToAction("SessionLockedOut", "Error");
                        }

                        AddAuditRecordWrongUserNamePwd(model.Username);
                        ViewBag.ErrorMessage = "Username not found";
                        return View(model);
                    }
                }

                if (EnrollmentCheckCount.Count > 1)
                {
                    ViewBag.ErrorMessage = "Duplicate users found – specify format of Domain\\Username";

                    sqlstring.Clear();
                    AuditActivityText = "Username of " + model.Username.ToLower() + " could not pass the Verification Screen as duplicate users were found";
                    AuditActivityIdentify = "Identification Failed";

                    pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");

                    return View("Index");
                }

                // Still nothing found, so the miss counts toward the lockout. Unlike the no-domain
                // branch above, a miss under the limit does not return: it falls through to
                // rebuild the domain list and re-render the model with the message.
                if (EnrollmentCheckCount.Count == 0)
                {
                    Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                    if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                    {
                        AddAuditRecordAccountLocked(model.Username);
                        return RedirectToAction("SessionLockedOut", "Error");
                    }

                    AddAuditRecordWrongUserNamePwd(model.Username);
                    ViewBag.ErrorMessage = "Username not found";
                }

                // A single row. Qualified names go straight to the enrolled and policy checks. A
                // bare name, possible when the principal-name lookup returned a UserID without a
                // backslash and no domain was chosen, is retried with the first configured domain
                // only.
                if (EnrollmentCheckCount.Count == 1)
                {
                    if (model.Username.IndexOf('\\') > -1)
                    {
                        if (!Convert.ToBoolean(EnrollmentCheckCount[0].Enrolled))
                        {
                            AuditActivityText = "User " + EnrollmentCheckCount[0].FirstName + " " + EnrollmentCheckCount[0].Surname + "(" + model.Username + ") found in database, but cannot use Password Reset due to the user not completing the enrollment process";
                            AuditActivityError = "Enrollment Error";
                            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), EnrollmentCheckCount[0].FirstName, EnrollmentCheckCount[0].Surname);
                            return RedirectToAction("EnrollmentError", "Error");
                        }

                        // Check to see if the user has a Verification Policy assigned for later on
                        var verificationMethod = pObject.QueryVerificationPolicyForUser(model.Username);

                        // Enrolled is already known to be true here, because the false case
                        // returned above, so this test reduces to the zero-method check.
                        if (Convert.ToBoolean(EnrollmentCheckCount[0].Enrolled) && verificationMethod == 0)
                        {
                            AuditActivityError = "Verification Error";
                            AuditActivityText = "User " + EnrollmentCheckCount[0].FirstName + " " + EnrollmentCheckCount[0].Surname + " (" + model.Username + ") does not have a Verification Policy assigned to their account.";
                            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), EnrollmentCheckCount[0].FirstName, EnrollmentCheckCount[0].Surname);
                            return RedirectToAction("VerificationPolicyError", "Error");
                        }

                        // RedirectByVerificationMethod returns a view within this same request, so
                        // this ViewBag value reaches the verification view.
                        ViewBag.Username = model.Username;

                        if (verificationMethod != 0)
                        {
                            model.VerificationMethod = verificationMethod;
                        }

                        // Audit Record Update - Identity Successfull
                        AddAuditRecordIdentitySuccessfull(model.Username, EnrollmentCheckCount[0].FirstName, EnrollmentCheckCount[0].Surname);

                        model.FirstName = EnrollmentCheckCount[0].FirstName;
                        model.Surname = EnrollmentCheckCount[0].Surname;
                        model.AuthAnvilUsername = EnrollmentCheckCount[0].AuthAnvilUsername;
                        model.RADIUSUserName = EnrollmentCheckCount[0].RADIUSUserName;

                        // Here DomainName can hold the chosen domain, so the next GET Index can
                        // preselect it from this cookie.
                        if (Convert.ToBoolean(Session["ShowDomainList"]))
                        {
                            //To try caching the value for the next time the user logs in - Needs to be a cookie
                            var myCookie = new HttpCookie("ResetPortalLoginDomain");
                            myCookie["ADDomainNetBIOS"] = model.DomainName;
                            myCookie.Expires = DateTime.Now.AddMonths(1);
                            myCookie.Secure = true;
                            Response.Cookies.Add(myCookie);
                        }

                        // Goto the chosen verification option as setup by the user from the Database
                        return RedirectByVerificationMethod(model.VerificationMethod, model);
                    }
                    // Do search for user in format of username
                    if (model.Username.IndexOf('\\') == -1)
                    {
                        // Get a list of AD Domains for this installation, so we can do a check of the Username against the Doamin
                        sqlstring.Clear();
                        // Only addomains[0] is tried below, unlike the domain search above, which
                        // tries every configured domain.
                        sqlstring.AppendFormat("Select * from PR_ADDomains");
                        var addomains = pObject.GetADDomains(sqlstring.ToString());

                        // When domains exist but the first-domain lookup finds nothing, no message
                        // is set and no lockout is counted; the code leaves this block and the
                        // view is re-rendered.
                        if (addomains.Count > 0)
                        {
                            sqlstring.Clear();

                            // Check to see if we can get an Enrollment back on the Username passed with the first domain
                            var EnrollmentList = pObject.CheckEnrollmentByUserID(addomains[0].ADDomainNetBIOS + "\\" + model.Username);

                            // Check if more than 1 user found during this process - currently limiting search the Password Reset Portal Database only, and not searching Active Directory
                            if (EnrollmentList.Count > 1)
                            {
                                // Same duplicate handling as the other paths, limited to the first
                                // domain; only the first-and-surname audit call is made.
                                ViewBag.ErrorMessage = "Duplicate user found. Please user format domain\\username";

                                sqlstring.Clear();
                                AuditActivityText = "Username of " + model.Username.ToLower() + " could not pass the Verification Screen as duplicate users were found";
                                AuditActivityIdentify = "Identification Failed";

                                pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");

                                return View("Index");
                            }

                            // On a match the bare name is qualified with the first domain's
                            // NetBIOS name before the enrollment and policy checks.
                            if (EnrollmentList.Count > 0)
                            {
                                // Now start the check if the user is enrolled
                                model.Username = addomains[0].ADDomainNetBIOS + "\\" + model.Username;
                                model.FirstName = EnrollmentList[0].FirstName;
                                model.Surname = EnrollmentList[0].Surname;
                                model.AuthAnvilUsername = EnrollmentList[0].AuthAnvilUsername;
                                model.RADIUSUserName = EnrollmentList[0].RADIUSUserName;

                                if (!Convert.ToBoolean(EnrollmentList[0].Enrolled))
                                {
                                    AuditActivityText = "User " + EnrollmentList[0].FirstName + " " + EnrollmentList[0].Surname + "(" + model.Username + ") found in database, but cannot use Password Reset due to the user not completing the enrollment process";
                                    AuditActivityError = "Enrollment Error";
                                    pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), EnrollmentList[0].FirstName, EnrollmentList[0].Surname);
                                    return RedirectToAction("EnrollmentError", "Error");
                                }

                                // Check to see if the user has a Verification Policy assigned for later on
                                Session["LockOutCount"] = 0;

                                // The lockout count was set back to zero just above, before the
                                // policy check. That line is the only place in this controller
                                // that resets LockOutCount; the other success paths leave it as it
                                // was.
                                var verificationMethod = pObject.QueryVerificationPolicyForUser(model.Username);
                                if (verificationMethod == 0)
                                {
                                    AuditActivityError = "Verification Error";
                                    AuditActivityText = "User " + EnrollmentList[0].FirstName + " " + EnrollmentList[0].Surname + " (" + model.Username + ") does not have a Verification Policy assigned to their account.";
                                    pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityError, model.Username.ToLower(), EnrollmentList[0].FirstName, EnrollmentList[0].Surname);
                                    return RedirectToAction("VerificationPolicyError", "Error");
                                }

                                model.VerificationMethod = verificationMethod;

                                // Audit Record Update - Identity Successfull
                                AddAuditRecordIdentitySuccessfull(model.Username, EnrollmentList[0].FirstName, EnrollmentList[0].Surname);

                                if (Convert.ToBoolean(Session["ShowDomainList"]))
                                {
                                    //To try caching the value for the next time the user logs in - Needs to be a cookie
                                    HttpCookie myCookie = new HttpCookie("ResetPortalLoginDomain");
                                    myCookie["ADDomainNetBIOS"] = model.DomainName;
                                    myCookie.Expires = DateTime.Now.AddMonths(1);
                                    myCookie.Secure = true;
                                    Response.Cookies.Add(myCookie);
                                }

                                return RedirectByVerificationMethod(model.VerificationMethod, model);
                            }
                        }
                        else
                        {
                            // No domains are configured, so this counts as a miss. Because a row
                            // was found, the audit helpers used here receive that row's first name
                            // and surname.
                            Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                            if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                            {
                                AddAuditRecordAccountLockedWithFirstName(model.Username, EnrollmentCheckCount[0].FirstName, EnrollmentCheckCount[0].Surname);
                                return RedirectToAction("SessionLockedOut", "Error");
                            }

                            AddAuditRecordWrongUserNamePwdWithFirstName(model.Username, EnrollmentCheckCount[0].FirstName, EnrollmentCheckCount[0].Surname);

                            // No return here: control falls through to rebuild the domain list and
                            // re-render the view with this message.
                            ViewBag.ErrorMessage = "Username not found";
                        }
                    }
                }

                // Add in the Domains List for the Log On Prompt, in case the user has not logged in or passed the verification screen
                if (Convert.ToBoolean(Session["ShowDomainList"]))
                {                    
                    // Every re-render path that reaches this point rebuilds the list, using the
                    // same query and label fallback as GET Index, and preselects the domain from
                    // the cookie.
                    sqlstring.Clear();
                    sqlstring.AppendFormat("SELECT ADDomainNetBIOS,CASE WHEN DomainLabel IS NULL OR DomainLabel='' THEN ADDomainNetBIOS ELSE DomainLabel END AS DomainLabel FROM [dbo].[PR_ADDomains]");
                    var addomains = pObject.GetADDomains(sqlstring.ToString());

                    var domainsList = new List<KeyValuePair<string, string>>();

                    for (var i = 0; i < addomains.Count; i++)
                    {
                        domainsList.Add(new KeyValuePair<string, string>(addomains[i].ADDomainNetBIOS, addomains[i].DomainLabel));
                    }

                    model.DomainList = domainsList;

                    var selectedADDomainNetBIOS = "";
                    var cookie = Request.Cookies["ResetPortalLoginDomain"];
                    if (cookie != null)
                    {
                        selectedADDomainNetBIOS = cookie["ADDomainNetBIOS"];
                        ViewData["SelectedDomain"] = selectedADDomainNetBIOS;
                    }
                    else
                    {
                        ViewData["SelectedDomain"] = "";
                    }
                }
            }
            else
            {
                // The empty-name path skips the domain-list block above, so the list is not
                // rebuilt for this re-render.
                ViewBag.ErrorMessage = "Please enter Username";
            }
            return View(model);
        }

        /// <summary>
        /// Audits a failed identification when the row's names are known. As a side effect it sets
        /// the shared AuditActivityIdentify field to "Identification Failed". The username is
        /// lowercased for the audit call's username argument but kept as typed in the message text.
        /// </summary>
        public void AddAuditRecordWrongUserNamePwdWithFirstName(string username, string firstname, string surname)
        {
            var AuditActivityText = "User " + firstname + " " + surname + " (" + username + ") failed to authenticate their Active Directory account to finish the enrollment process because Username or Password incorrect";
            AuditActivityIdentify = "Identification Failed";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, surname);
        }

        /// <summary>
        /// Same shape as the previous helper, with a locked-out message; used where a found row
        /// supplies the names.
        /// </summary>
        public void AddAuditRecordAccountLockedWithFirstName(string username, string firstname, string surname)
        {
            var AuditActivityText = "User " + firstname + " " + surname + " (" + username + ") failed to authenticate their Active Directory account to finish the enrollment process because Account Locked Out";
            AuditActivityIdentify = "Identification Failed";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, surname);
        }

        /// <summary>
        /// Lockout audit without names, written through InsertAuditRecord rather than the
        /// first-and-surname variant.
        /// </summary>
        public void AddAuditRecordAccountLocked(string username)
        {
            var AuditActivityText = "User " + username + " failed to authenticate their Active Directory account to finish the authentication process because Account Locked Out";
            AuditActivityIdentify = "Identification Failed";
            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, username.ToLower());
        }

        /// <summary>
        /// Audits a name that could not be resolved to an enrollment row, again leaving
        /// AuditActivityIdentify set to "Identification Failed".
        /// </summary>
        public void AddAuditRecordWrongUserNamePwd(string username)
        {
            var AuditActivityText = "Username of " + username + " not found on Password Reset Identification Screen";
            AuditActivityIdentify = "Identification Failed";
            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, username.ToLower());
        }

        /// <summary>
        /// Records a passed identification step and leaves AuditActivityIdentify set to
        /// "Identification Successful" for the rest of the request.
        /// </summary>
        public void AddAuditRecordIdentitySuccessfull(string username, string firstname, string lastname)
        {
            var AuditActivityText = "User " + firstname + " " + lastname + " (" + username + ")  successfully passed Step 1 Identify screen. ";
            AuditActivityIdentify = "Identification Successful";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, lastname);
        }

        /// <summary>
        /// Resolves this host's name through DNS and returns the first IPv4 address in the result
        /// list; IPv6 entries are skipped, and a host with only IPv6 addresses throws.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        /// <summary>
        /// Turns a verification method code into the matching view and fills the model fields that
        /// view needs from the user's account settings. Codes 1 to 10 map to views; any other code
        /// leaves the switch and null is returned. Exceptions inside the switch are logged to
        /// DebugInfo and end at GenericError, except a null reference for code 10, which goes to
        /// EnrollmentError.
        /// </summary>
        public ActionResult RedirectByVerificationMethod(int verificationMethod, ResetModel model)
        {
            var sqlstring = new StringBuilder();

            // Getting Settings based on the User ID Entered
            var userSettings = pObject.GetUserAccountInfo(model.Username);
            // Clears the posted values so each verification view shows the model values set here
            // rather than what was posted to Index.
            ModelState.Clear();

            try
            {
                // The int is switched on as a string, so the cases are the string literals "1" to
                // "10".
                switch (verificationMethod.ToString())
                {
                    case "1": // OTP                        
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }
                        return View("Otp", model);

                    case "2": // Radius                        
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }
                        return View("Radius", model);

                    case "3": // SecurID                        
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                            // SecurIDUserID is copied from the account settings; with no settings
                            // row it keeps whatever the model already held.
                            model.SecurIDUserID = userSettings[0].SecurIDUserID;
                        }
                        return View("SecurID", model);

                    case "4": // AuthAnvil                        
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }
                        return View("AuthAnvil", model);
                    
                    case "5": // Duo 
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }

                        // The device list is fetched whether or not a settings row exists; a
                        // failure here is caught below and ends at GenericError.
                        model.PushDevicesList = pObject.GetDuoPushDevices(model.Username);
                        return View("Duo", model);

                    case "6": // Safenet
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                            model.SafeNetUserName = userSettings[0].SafeNetUserName;
                        }                        
                        return View("SafeNet", model);

                    case "7": // Temporary Pin Code
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }

                        // Looked up by model.VerificationMethod, which equals verificationMethod
                        // on every call in this controller. The second '|'-separated field is
                        // parsed as TempPinCodeExpires, so "x|15" gives 15; an empty result leaves
                        // that value unchanged.
                        var getpinCodeExpirywithlength = pObject.GetTempPinCodeExpiryandLength(model.VerificationMethod);
                        if (!string.IsNullOrEmpty(getpinCodeExpirywithlength))
                        {
                            model.TempPinCodeExpires = Convert.ToInt32(getpinCodeExpirywithlength.Split('|')[1]);
                        }

                        // An empty settings list makes userSettings[0] throw, which the catch
                        // below logs before redirecting to GenericError. The stored email bytes
                        // are hex-encoded before they are passed to the decrypt call.
                        var tempEmailAddress = ToHexString(userSettings[0].TempPinCodeEmailAddress);
                        model.DecryptedEmailAddress = pObject.GetTempEmailAddressDecrypted(tempEmailAddress);
                        // When the decrypted text contains '¿', the part between the first and the
                        // second one is kept, so "A¿B" gives "B"; text without the character is
                        // used whole.
                        if (model.DecryptedEmailAddress.Split('¿').Length > 1)
                            model.DecryptedEmailAddress = model.DecryptedEmailAddress.Split('¿')[1];
                        return View("TempPinCode", model);

                    case "8": // Google
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }
                        return View("Google", model);

                    case "9": // PIN Number
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }
                        return View("LoginPINNumber", model);

                    case "10": // Q&A
                        if (userSettings.Count > 0)
                        {
                            ModelState.Clear();
                        }

                        //Set the Model details for questions and answers
                        model.Question1ID = userSettings[0].Question1ID;
                        model.Question2ID = userSettings[0].Question2ID;
                        model.Question3ID = userSettings[0].Question3ID;
                        // All questions are loaded and matched by ID in memory. A question ID with
                        // no match makes FirstOrDefault return null and .Question throw a null
                        // reference, which the catch maps to EnrollmentError. An empty settings
                        // list fails earlier with an index error and goes to GenericError instead.
                        var questionslist = pObject.GetAllQuestions("SELECT * FROM [PR_Questions]");
                        model.Question1 = questionslist.Where(a => a.QuestionID == model.Question1ID).FirstOrDefault().Question;
                        model.Question2 = questionslist.Where(a => a.QuestionID == model.Question2ID).FirstOrDefault().Question;
                        model.Question3 = questionslist.Where(a => a.QuestionID == model.Question3ID).FirstOrDefault().Question;
                        return View("QuestionAnswers", model);
                }
            }
            catch (Exception ex)
            {
                var error = ex.Message;
                // The null-reference case for code 10 is recognised by its lowercased message
                // text; the single & is a non-short-circuit bool AND, so both sides are evaluated.
                if ((verificationMethod.ToString() == "10") & (error.ToLower()).Contains("object reference not set to an instance of an object"))
                {
                    return RedirectToAction("EnrollmentError", "Error");
                }

                sqlstring.Clear();
                string errorex = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                errorex = errorex.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", errorex, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            // Reached only when verificationMethod is outside 1 to 10. Callers return this null as
            // their action result, which MVC treats as an empty response.
            return null;
        }

        /// <summary>
        /// Lowercase two-digit hex per byte, so {0x0A, 0xFF} becomes "0aff". A null array returns
        /// null and an empty array returns an empty string, so callers can tell the two apart.
        /// </summary>
        public string ToHexString(byte[] hex)
        {
            if (hex==null)
            {
                return null;
            }

            if (hex.Length == 0)
            {
                return string.Empty;
            }

            var s = new StringBuilder();

            foreach (var t in hex)
            {
                s.Append(t.ToString("x2"));
            }

            return s.ToString();
        }

        /// <summary>
        /// Audits a verification success and renders the Reset view directly with the posted model.
        /// It neither sets Session["VerifiedUsername"] nor loads password policies as the Reset
        /// action does, so ResetPassword and ResetAccount still depend on a Login* action having
        /// verified this username.
        /// </summary>
        [HttpPost]
        public ActionResult VerifyPost(ResetModel model)
        {
            var AuditActivityText = "User " + model.Username + " successfully verified their account using the Verification.";
            AuditActivityIdentify = "Verification Successful";
            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, model.Username.ToLower());
            return View("Reset", model);
        }

        /// <summary>
        /// After the above have been passed this page allows the user to make the regular change/reset
        /// </summary>
        /// <returns> The view that the flow will lead onto, Choose Pwd to reset</returns>
        public ActionResult Reset(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            // Login* actions store the model in TempData before redirecting here. When it is
            // present it replaces the bound model, and reading it marks the entry for removal
            // after this request.
            if(TempData["model"] != null)
                model = (ResetModel)TempData["model"];

            try
            {
                // The lock state is stored on the model for the Reset view. A failure is logged
                // and ends at GenericError, and a second GenericError return covers a failing log
                // insert.
                model.IsAccountLocked = pObject.IsAccountLocked(model.Username);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");

                try
                {
                    pObject.InsertRecordInDB(sqlstring.ToString());
                }
                catch (Exception)
                {
                    return RedirectToAction("GenericError", "Error");
                }

                return RedirectToAction("GenericError", "Error");
            }
            
            if (model == null)
                model = new ResetModel();

            sqlstring.Clear();

            // With several policy rows, each row overwrites the model fields, so the last row's
            // values remain; with none, the model keeps its existing values.
            var PasswordPolicies = pObject.GetPasswordPolicyByUserID(model.Username);
            if (PasswordPolicies.Count > 0)
            { 
                for (var i = 0; i < PasswordPolicies.Count; i++)
                {
                    model.MinimumLowerCaseCharacters = PasswordPolicies[i].MinimumLowerCaseCharacters;
                    model.MinimumNumericCharacters = PasswordPolicies[i].MinimumNumericCharacters;
                    model.MinimumSymbolCharacters = PasswordPolicies[i].MinimumSymbolCharacters;
                    model.MinimumUpperCaseCharacters = PasswordPolicies[i].MinimumUpperCaseCharacters;
                    model.PreferredPasswordLength = PasswordPolicies[i].PreferredPasswordLength;
                    // Any non-zero value means true: 1 or 2 give true, and 0 gives false.
                    model.RequiresUpperAndLowerCase = Convert.ToInt32(PasswordPolicies[i].RequiresUpperAndLowerCase) == 0 ? false : true;
                }
            }

            return View(model);
        }

        /// <summary>
        /// Unlocks the account from an AJAX call and answers with JSON. The unlock is tried only
        /// when IsVerified passes, because &amp;&amp; short-circuits. An unverified user gets
        /// Success false with "Access Denied", and so does a false from UnlockUserAccount.
        /// Exceptions set ReturnFlag "F" and message "Account Unlock Failed" and are logged to
        /// DebugInfo.
        /// </summary>
        [HttpPost]
        public ActionResult ResetAccount(ResetModel model)
        {
            var response = new JsonResponse();
            var sqlstring = new StringBuilder();

            try
            {
                var resetSuccess = IsVerified(model.Username) && pObject.UnlockUserAccount(model.Username);
                if (resetSuccess)
                {
                    var text = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ") successfully unlocked their Active Directory Account.";

                    sqlstring.Clear();
                    // The audit uses the names posted with the model, not names read back from the
                    // database.
                    pObject.InsertAuditRecordWithFirstAndSurname(text, "Account Unlocked - Password Reset Portal", model.Username.ToLower(), model.FirstName, model.Surname);

                    response.Success = true;

                    return Json(response);
                }
                response.Success = false;
                response.Message = "Access Denied";
            }
            catch (Exception ex)
            {
                response.ReturnFlag = "F";
                response.Success = false;
                response.Message = "Account Unlock Failed";
                sqlstring = new StringBuilder();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
            }

            // The model reaches TempData only on the failure paths, since the success path
            // returned above.
            TempData["model"] = model;
            return Json(response);
        }

        /// <summary>
        /// Takes the Password entered on the previous screen and submits it to reset the user's password
        /// </summary>
        [HttpPost]
        public ActionResult ResetPassword(ResetModel model)
        {
            var response = new JsonResponse();

            if (!IsVerified(model.Username))
            {
                response.Success = false;
                response.Message = "Access Denied";
                return Json(response);
            }

            // With PwnedCheck stored as true, the bad-password list is skipped. With false, or
            // with no PwnedCheck in session at all, QueryBadPassword must return true to continue.
            // A rejected password is returned as JSON and the model is put back in TempData.
            if (Session["PwnedCheck"] != null)
            {
                if ((!Convert.ToBoolean(Session["PwnedCheck"])) && (QueryBadPassword(model.Password) == false))
                {
                    response.Success = false;
                    response.Message = "Bad Password detected – please choose another password";

                    TempData["model"] = model;
                    return Json(response);
                }                
            }
            else if (QueryBadPassword(model.Password) == false)
            {
                response.Success = false;
                response.Message = "Bad Password detected – please choose another password";

                TempData["model"] = model;
                return Json(response);
            }

            var ResetPasswordSuccessful = "";
            var sqlstring = new StringBuilder();

            // CheckPassword receives the URL-encoded password and username, so a space becomes +
            // and an ampersand becomes %26.
            try
            {
                //Takes the models username password and encodes them, this is then sent to the Password Reset Object to get the response.
                var apiResponse = pObject.CheckPassword(Url.Encode(model.Password), Url.Encode(model.Username));

                if (apiResponse.Success == true)
                {
                    //Attempt to unlock the user's account (we enable the api key via the admin console to allow the unlocking of a user
                    try
                    {
                        // The unlock is attempted after a successful change. If it fails, the
                        // error is logged with its message only and ReturnFlag is set to "F", but
                        // the flow below still audits the reset and sets Success true before
                        // returning.
                        pObject.UnlockUserAccount(model.Username);
                        ResetPasswordSuccessful = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ") successfully unlocked their Active Directory Account.";
                        pObject.InsertAuditRecordWithFirstAndSurname(ResetPasswordSuccessful, "Account Unlocked - Password Reset Portal", model.Username.ToLower(), model.FirstName, model.Surname); 
                    }
                    catch (Exception ex)
                    {
                        ResetPasswordSuccessful = ex.Message;

                        sqlstring = new StringBuilder();
                        ResetPasswordSuccessful = ResetPasswordSuccessful.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                        sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", ResetPasswordSuccessful, "Error");
                        pObject.InsertRecordInDB(sqlstring.ToString());

                        response.ReturnFlag = "F";
                        response.Success = false;
                    }

                    sqlstring.Clear();
                    ResetPasswordSuccessful = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ") successfully reset the password for their Active Directory account.";
                    pObject.InsertAuditRecordWithFirstAndSurname(ResetPasswordSuccessful, "Password Reset Successful - Password Reset Portal", model.Username.ToLower(), model.FirstName, model.Surname);

                    response.Success = true;
                    
                    return Json(response);
                }

                response.Success = false;

                sqlstring.Clear();
                // On a rejected change, each policy row's FailedResetMessage replaces the API
                // message when it is non-empty, and the rows are visited in order, so the last row
                // decides. For example, rows "Too short" then "" leave the API message.
                var PasswordPolicies = pObject.GetPasswordPolicyByUserID(model.Username);
                if (PasswordPolicies.Count > 0)
                {
                    for (var i = 0; i < PasswordPolicies.Count; i++)
                    {
                        if (PasswordPolicies[i].FailedResetMessage != "")
                            response.Message = PasswordPolicies[i].FailedResetMessage;
                        else
                            response.Message = apiResponse.Message;
                    }
                }
                else
                {
                    response.Message = apiResponse.Message;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the check or the policy lookup return a fixed message with
                // ReturnFlag "F", and the exception message is logged.
                response.ReturnFlag = "F";
                response.Success = false;
                response.Message = "An unexpected error has occurred. Please ask your Administrators to review the Error Console in Passwordstate.";
                ResetPasswordSuccessful = ex.Message;

                sqlstring = new StringBuilder();
                ResetPasswordSuccessful = ResetPasswordSuccessful.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", ResetPasswordSuccessful, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
            }

            TempData["model"] = model;
            return Json(response);
        }

        /// <summary>Whether this session verified that user with the user's verification method</summary>
        private bool IsVerified(string username)
        {
            // A null username never matches, and a session without VerifiedUsername, or holding a
            // non-string, yields null from the as-cast, which also fails.
            return username != null && username == Session["VerifiedUsername"] as string;
        }

        /// <summary>
        /// Returns true when the password passes and false when any list entry matches; every entry
        /// is checked even after a match. Both sides are lowercased, so the comparison ignores
        /// case.
        /// </summary>
        public bool QueryBadPassword(string Password)
        {
            var sqlstring = new StringBuilder();
            var success = true;

            sqlstring.Append("SELECT BadPassword FROM [PR_BadPasswords]");
            // The whole bad-password list is read from the database on every call.
            var badPasswords = pObject.GetBadPasswords(sqlstring.ToString());

            sqlstring.Clear();

            for (int i = 0; i < badPasswords.Count; i++)
            {
                if (badPasswords.Count > 0)
                {
                    if (Session["UseRegExMatchingBadPasswords"] != null)
                    {
                        if (Convert.ToBoolean(Session["UseRegExMatchingBadPasswords"]))
                        {
                            // With UseRegExMatchingBadPasswords true, the test is IndexOf, a plain
                            // substring search: the entry "summer" rejects "Summer99". An empty
                            // entry matches every password in this mode, since IndexOf of an empty
                            // string returns 0.
                            if (Password.ToLower().IndexOf(badPasswords[i].BadPassword.ToLower()) != -1)
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            // Whole-string equality: against the entry "summer", "Summer" is
                            // rejected but "Summer99" passes.
                            if (badPasswords[i].BadPassword.ToLower() == Password.ToLower())
                            {
                                success = false;
                            }
                        }
                    }
                    else
                    {
                        // When the setting was never stored in session, whole-string matching is
                        // used, the same as when it is false.
                        if (badPasswords[i].BadPassword.ToLower() == Password.ToLower())
                        {
                            success = false;
                        }
                    }
                }
            }

            return success;
        }

        [HttpGet]
        public ActionResult CompleteUnlocked()
        {
            return View();
        }

        [HttpGet]
        public ActionResult CompletePwdChanged()
        {
            return View();
        }

        /// <summary>
        ///  this method is for pincode loading into the view
        /// </summary>
        /// <param name="model">model object</param>
        [HttpGet]
        public ActionResult TempPinCode(ResetModel model)
        {
            return View(model);
        }

        /// <summary>
        /// Login Temp Pincode post method
        /// </summary>
        /// <param name="Username">username</param>
        /// <param name="PinNumber">pincode</param>
        /// <param name="setPin">pin</param>
        [HttpPost]
        public ActionResult LoginTempPincode(string Username, string PinNumber, string setPin, string FirstName, string Surname)
        {
            // Answers with JSON for the email PIN step. The model goes into TempData before the
            // check, on every path, so a later Reset request can pick it up, but only a successful
            // check sets the verified username. PinNumber fills both Password and PIN.
            var sqlstring = new StringBuilder();
            var auditXml = "";
            ResetModel model = new ResetModel();
            model.Username = Username;
            model.Password = PinNumber.ToString();
            model.PIN = PinNumber.ToString();
            model.FirstName = FirstName;
            model.Surname = Surname;
            TempData["model"] = model;
            // setPin is passed through to the proxy unchanged.
            var jsonResult = pObject.LoginTempPincode(Username, PinNumber, setPin);
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();               
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Email Temporary PIN Code.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);                
                Session["VerifiedUsername"] = model.Username;
            }
            else
            {
                // A ReturnFlag of "F" is handled as an error: it is logged to DebugInfo and
                // answered with a GenericError redirect. Any other failure is only audited as a
                // failed verification, and the JSON result is returned.
                if (jsonResult.ReturnFlag == "F")
                {
                    sqlstring.Clear();
                    var error = jsonResult.Message;
                    error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                    sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                    pObject.InsertRecordInDB(sqlstring.ToString());
                    return RedirectToAction("GenericError", "Error");
                }
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Email Temporary PIN Code.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            }
            // Both success and a plain failure return the proxy's JSON result unchanged.
            return Json(jsonResult);
        }

        /// <summary>
        /// Starts the email PIN step for the model's verification method. A ReturnFlag "F" result
        /// is logged but still returned as JSON, unlike the login actions, which redirect on "F".
        /// </summary>
        [HttpPost]
        public ActionResult InitiateEmailPinCode(ResetModel model)
        {            
            var jsonResult = pObject.InitiateEmailPinCode(model.Username, model.VerificationMethod);
            if (jsonResult.ReturnFlag == "F")
            {
                var sqlstring = new StringBuilder();
                sqlstring.Clear();
                var error = jsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
            }
            return Json(jsonResult);
        }

        /// <summary>
        /// Empties the TemporaryPinCode session value; no other action in this controller reads or
        /// writes that key.
        /// </summary>
        [HttpPost]
        public void ClearTempPinCode()
        {
            Session["TemporaryPinCode"] = "";
        }

        [HttpGet]
        public ActionResult LoginPINNumber(ResetModel model)
        {
            return View(model);
        }

        /// <summary>
        /// Login PIN Number Posting method
        /// </summary>
        /// <param name="model">model object</param>
        /// <returns>redirect</returns>
        [HttpPost]
        public ActionResult LoginPINNumberPost(ResetModel model)
        {
            // Same flow as the other form-posted Login* actions. On success: audit, mark the
            // session verified, put the model in TempData and redirect to Reset. On ReturnFlag
            // "F": log and go to GenericError. Otherwise: audit the failure and re-render the same
            // view with the returned message. Failed attempts here do not change LockOutCount.
            var sqlstring = new StringBuilder();
            var auditXml = "";

            model.Password = model.PIN;

            var pinjsonResult = pObject.LoginPINNumber(model.Username, model.PIN, model.VerificationMethod);
            if (pinjsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of PIN Number.";
                
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);                
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                // RedirectToAction makes the browser issue a GET to Reset, which reads the model
                // back from TempData.
                return RedirectToAction("Reset");
            }

            if (pinjsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = pinjsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of PIN Number.";            
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);

            // The re-rendered view shows the proxy's message text as returned.
            ViewBag.ErrorMessage = pinjsonResult.Message;
            return View("LoginPINNumber", model);
        }

        [HttpGet]
        public ActionResult AuthAnvil(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginAuthAnvil(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            model.Password = model.PIN;
            // The account's stored AuthAnvilUsername replaces any posted value. With no settings
            // row, FirstOrDefault gives null and that null is passed to the check.
            model.AuthAnvilUsername = pObject.GetUserAccountInfo(model.Username).Select(u => u.AuthAnvilUsername).FirstOrDefault();

            var aajsonResult = pObject.AuthAnvil(model.AuthAnvilUsername, model.PIN, model.VerificationMethod);
            if (aajsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of AuthAnvil Authentication.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (aajsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = aajsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of AuthAnvil Authentication.";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = aajsonResult.Message;
            return View("AuthAnvil", model);
        }

        [HttpGet]
        public ActionResult Google(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginGoogle(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";
            model.Password = model.PIN;

            // LoginGoogle is passed Username and PIN only; the verification method is not sent.
            var jsonResult = pObject.LoginGoogle(model.Username, model.PIN);
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Google Authenticator Secret Key.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (jsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = jsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Google Authenticator Secret Key.";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = jsonResult.Message;
            return View("Google", model);
        }

        [HttpGet]
        public ActionResult Duo(ResetModel model)
        {
            var sqlstring = new StringBuilder();

            try
            {
                // The device list is fetched and discarded; an exception from this call is logged
                // and redirects to GenericError instead of rendering the view.
                pObject.GetDuoPushDevices(model.Username);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult SendDuoPush(ResetModel model)
        {
            var sqlstring = new StringBuilder();

            try
            {
                // A ReturnFlag "F" result is logged with an "Error Code = " prefix and answered
                // with a redirect, while every other result is answered with JSON.
                var jsonResult = pObject.SendDuoPush(model.Username, model.DeviceName);
                if (jsonResult.ReturnFlag == "F")
                {
                    sqlstring.Clear();
                    var error = "Error Code = " + jsonResult.Message;
                    error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                    sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                    pObject.InsertRecordInDB(sqlstring.ToString());
                    return RedirectToAction("GenericError", "Error");
                }

                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        [HttpPost]
        public ActionResult LoginDuoPush(string pushtxnid, string pushFirstName, string pushSurname, string pushUsername)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            try
            {
                var factor = 1;
                var model = new ResetModel();
                model.Username = pushUsername;
                model.FirstName = pushFirstName;
                model.Surname = pushSurname;

                // The names come from the posted fields, and the model is stored in TempData
                // before the check on every path, failures included.
                TempData["model"] = model;

                // Success only marks the session verified and returns JSON; no redirect to Reset
                // is issued from here.
                var jsonResult = pObject.LoginDuoPush(factor, pushtxnid, pushUsername);
                if (jsonResult.Success == true)
                {
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Duo Push Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                    Session["VerifiedUsername"] = model.Username;
                }
                else
                {
                    if (jsonResult.ReturnFlag == "F")
                    {
                        sqlstring.Clear();
                        var error = jsonResult.Message;
                        error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                        sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                        pObject.InsertRecordInDB(sqlstring.ToString());
                        return RedirectToAction("GenericError", "Error");
                    }

                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Duo Push Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
                }

                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        [HttpPost]
        public ActionResult LoginDuoCall(string txnid, string FirstName, string Surname, string Username)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            try
            {
                var factor = 1;
                var model = new ResetModel();
                model.Username = Username;
                model.FirstName = FirstName;
                model.Surname = Surname;

                TempData["model"] = model;

                // Same flow as LoginDuoPush, using txnid and Username with the factor value 1.
                var jsonResult = pObject.LoginDuoCall(factor, txnid, Username);
                if (jsonResult.Success == true)
                {
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Duo Phone Call Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                    Session["VerifiedUsername"] = model.Username;
                }
                else
                {
                    if (jsonResult.ReturnFlag == "F")
                    {
                        sqlstring.Clear();
                        var error = jsonResult.Message;
                        error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                        sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                        pObject.InsertRecordInDB(sqlstring.ToString());
                        return RedirectToAction("GenericError", "Error");
                    }
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Duo Phone Call Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
                }
                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        [HttpPost]
        public ActionResult LoginDuoSMS(string Passcode, string FirstName, string Surname, string Username)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            try
            {
                var model = new ResetModel();
                model.Username = Username;
                model.FirstName = FirstName;
                model.Surname = Surname;
                model.Passcode = Passcode;

                TempData["model"] = model;

                // The passcode and username are passed without a factor argument; the rest of the
                // flow matches LoginDuoCall.
                var jsonResult = pObject.LoginDuoSMS(Username, Passcode);
                if (jsonResult.Success == true)
                {
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Duo SMS Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                    Session["VerifiedUsername"] = model.Username;
                }
                else
                {
                    if (jsonResult.ReturnFlag == "F")
                    {
                        sqlstring.Clear();
                        var error = jsonResult.Message;
                        error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                        sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                        pObject.InsertRecordInDB(sqlstring.ToString());
                        return RedirectToAction("GenericError", "Error");
                    }
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Duo SMS Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
                }
                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        [HttpPost]
        public ActionResult SendDuoCall(ResetModel model)
        {
            var sqlstring = new StringBuilder();

            try
            {
                var jsonResult = pObject.SendDuoCall(model.Username, model.DeviceName);
                if (jsonResult.ReturnFlag == "F")
                {
                    sqlstring.Clear();
                    var error = "Error Code = " + jsonResult.Message;
                    error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                    sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                    pObject.InsertRecordInDB(sqlstring.ToString());
                    return RedirectToAction("GenericError", "Error");
                }

                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                // Unlike SendDuoPush, this exception path also stores the message and inner
                // exception in session before logging.
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null) Session["GenericErrorInner"] = ex.InnerException;

                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        /// <summary>
        /// SendDuoSMS
        /// </summary>
        [HttpPost]
        public ActionResult SendDuoSMS(ResetModel model)
        {
            var sqlstring = new StringBuilder();

            try
            {
                var jsonResult = pObject.SendDuoSMS(model.Username, model.DeviceName);
                if (jsonResult.ReturnFlag == "F")
                {
                    sqlstring.Clear();
                    var error = "Error Code = " + jsonResult.Message;
                    error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                    sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                    pObject.InsertRecordInDB(sqlstring.ToString());
                    return RedirectToAction("GenericError", "Error");
                }
                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null) Session["GenericErrorInner"] = ex.InnerException;

                sqlstring.Clear();
                var error = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        /// <summary>
        /// SendPasscode
        /// </summary>
        [HttpPost]
        public ActionResult SendPasscode(string passcode, string passFirstName, string passSurname, string passUsername)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            try
            {
                var model = new ResetModel();
                model.Username = passUsername;
                model.FirstName = passFirstName;
                model.Surname = passSurname;
                model.Passcode = passcode;

                TempData["model"] = model;

                // Checks the passcode through DuoSendPasscode; success marks the session verified
                // in the same way as the Login* actions.
                var jsonResult = pObject.DuoSendPasscode(model.Username, model.Passcode);
                if (jsonResult.Success == true)
                {
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Duo Passcode Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                    Session["VerifiedUsername"] = model.Username;
                }
                else
                {
                    if (jsonResult.ReturnFlag == "F")
                    {
                        sqlstring.Clear();
                        var error = jsonResult.Message;
                        error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                        sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error"); 
                        pObject.InsertRecordInDB(sqlstring.ToString());
                        return RedirectToAction("GenericError", "Error");
                    }
                    sqlstring.Clear();
                    auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Duo Passcode Authentication.";
                    pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
                }
                return Json(jsonResult);
            }
            catch (Exception ex)
            {
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null) Session["GenericErrorInner"] = ex.InnerException;

                sqlstring.Clear();
                // The error text reuses the auditXml variable for the DebugInfo insert.
                auditXml = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                auditXml = auditXml.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", auditXml, "Error"); 
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
        }

        [HttpGet]
        public ActionResult SafeNet(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginSafeNet(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            model.Password = model.PIN;
            // As in LoginAuthAnvil, the stored SafeNetUserName replaces any posted value before
            // the check; with no settings row it becomes null.
            model.SafeNetUserName = pObject.GetUserAccountInfo(model.Username).Select(u => u.SafeNetUserName).FirstOrDefault();

            var sajsonResult = pObject.LoginSafeNet(model.SafeNetUserName, model.PIN, model.VerificationMethod);
            if (sajsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of Safenet Authentication.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (sajsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = sajsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Safenet Authentication.";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = sajsonResult.Message;
            return View("SafeNet", model);
        }

        /// <summary>
        /// Login Otp
        /// </summary>
        /// <param name="model">Model Object</param>
        /// <returns> Action result </returns>
        [HttpGet]
        public ActionResult Otp(ResetModel model)
        {
            return View(model);
        }

        /// <summary>
        /// Login Otp
        /// </summary>
        /// <param name="model">Model Object</param>
        /// <returns>redirect to reset screen</returns>
        [HttpPost]
        public ActionResult LoginOtp(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";
            
            model.Password = model.PIN;
            // Checks Username, PIN and VerificationMethod directly; no account-settings lookup
            // comes before this check.
            var jsonResult = pObject.LoginOtp(model.Username, model.PIN, model.VerificationMethod);
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of One-Time Passwords (TOTP or HOTP).";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (jsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = jsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of One-Time Passwords (TOTP or HOTP).";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = jsonResult.Message;
            return View("Otp", model);
        }

        /// <summary>
        /// Login Radius
        /// </summary>
        /// <param name="model">Model Object</param>
        /// <returns> Action result </returns>
        [HttpGet]
        public ActionResult Radius(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginRadius(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";
            
            model.Password = model.PIN;
            // The stored RADIUSUserName replaces the value set during identification before the
            // check.
            model.RADIUSUserName = pObject.GetUserAccountInfo(model.Username).Select(u => u.RADIUSUserName).FirstOrDefault();
            var jsonResult = pObject.LoginRadius(model.RADIUSUserName, model.PIN, model.VerificationMethod);
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of RADIUS Authentication.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (jsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = jsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of RADIUS Authentication.";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = jsonResult.Message;
            return View("Radius", model);
        }

        [HttpGet]
        public ActionResult SecurID(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginSecurID(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            model.Password = model.PIN;
            // With no settings row, FirstOrDefault gives null and that null id is passed to
            // LoginSecurID.
            model.SecurIDUserID = pObject.GetUserAccountInfo(model.Username).Select(u => u.SecurIDUserID).FirstOrDefault(); // The SecurID user id is sent instead of model.RADIUSUserName
            var jsonResult = pObject.LoginSecurID(model.SecurIDUserID, model.PIN, model.VerificationMethod);
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  successfully verified their account using the Verification Method of RSA SecurID Authentication.";                
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                TempData["model"] = model;
                return RedirectToAction("Reset");
            }

            if (jsonResult.ReturnFlag == "F")
            {
                sqlstring.Clear();
                var error = jsonResult.Message;
                error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                pObject.InsertRecordInDB(sqlstring.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            sqlstring.Clear();
            auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of RSA SecurID Authentication.";
            pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);
            ViewBag.ErrorMessage = jsonResult.Message;
            return View("SecurID", model);
        }

        [HttpGet]
        public ActionResult QuestionAnswers(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult LoginQuestionAnswers(ResetModel model)
        {
            var sqlstring = new StringBuilder();
            var auditXml = "";

            // All three answers are URL-encoded before the check, so a space becomes +; the
            // question IDs are sent as the model holds them.
            var jsonResult = pObject.LoginQuestionAnswers(model.Username, model.Question1ID, Url.Encode(model.Answer1), model.Question2ID, Url.Encode(model.Answer2), model.Question3ID, Url.Encode(model.Answer3));
            if (jsonResult.Success == true)
            {
                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ") successfully verified their account using the Verification Method of Questions and Answers Authentication.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Successful", model.Username.ToLower(), model.FirstName, model.Surname);
                Session["VerifiedUsername"] = model.Username;
                // On success only JSON is returned; the model is left in TempData for a later
                // Reset request to pick up.
                TempData["model"] = model;
            }
            else
            {
                if (jsonResult.ReturnFlag == "F")
                {
                    sqlstring.Clear();
                    var error = jsonResult.Message;
                    error = error.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                    sqlstring.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", error, "Error");
                    pObject.InsertRecordInDB(sqlstring.ToString());

                    // The message is replaced with the marker "Generic" and Success is forced to
                    // false, so the client receives a fixed code rather than the error text.
                    jsonResult.Message = "Generic";
                    jsonResult.Success = false;

                    return Json(jsonResult);
                }

                // The only verification action that counts failed attempts toward LockOutCount,
                // which it shares with Index misses. With BruteForceAttempts 3 and two earlier
                // misses in Index, one wrong answer set makes the count 3, which is not over the
                // limit; the next makes it 4 and returns "Lock".
                Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                {
                    AddAuditRecordAccountLocked(model.Username);

                    // A locked-out attempt is audited only through AddAuditRecordAccountLocked;
                    // the failed-verification audit below is skipped.
                    jsonResult.Message = "Lock";
                    jsonResult.Success = false;

                    return Json(jsonResult);
                }

                sqlstring.Clear();
                auditXml = "User " + model.FirstName + " " + model.Surname + "(" + model.Username + ")  failed to verify their account using the Verification Method of Question and Answer Authentication.";
                pObject.InsertAuditRecordWithFirstAndSurname(auditXml, "Verification Failed", model.Username.ToLower(), model.FirstName, model.Surname);

                return Json(jsonResult);
            }
            return Json(jsonResult);
        }
    }
}
