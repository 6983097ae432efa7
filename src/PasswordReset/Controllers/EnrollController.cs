/*
 * Runs the enrollment sign-in of a password reset portal. The GET Index loads portal settings from
 * the database into session state, and can also load a domain list. The POST Index resolves the
 * typed name to an enrolled account, checks the password against a domain controller, and counts
 * failed attempts in session toward a lockout. On success the name is stored in session as
 * SignedInUsername, and RedirectByVerificationMethod picks a view by the user's numeric
 * verification method and prefills the model. The per-method POST actions compare that session
 * name with the posted name before asking the proxy to save the enrollment, and answer with JSON
 * "Ok" or "Err".
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using PasswordReset.Models;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Text;

namespace PasswordReset.Controllers
{
    public class EnrollController : Controller
    {
        /// <summary>
        /// Every database query, directory check, decryption and audit write in this controller
        /// goes through this proxy. It is created once per controller instance in the constructor.
        /// </summary>
        ProxyPasswordReset pObject;
        /// <summary>
        /// Category label passed with each audit record. Every audit helper and each duplicate-user
        /// branch assigns it right before writing, so it only holds the category of the most recent
        /// write.
        /// </summary>
        string AuditActivityIdentify = "";

        public EnrollController()
        {
            pObject = new ProxyPasswordReset();
        }
        /// <summary>
        /// Prepares the sign-in page. Session keys set here (lockout threshold, ShowDomainList,
        /// exit button) are read later by the POST Index, so this action is expected to run first
        /// in a session.
        /// </summary>
        public ActionResult Index()
        {
            var model = new ResetModel();
            var strBuilder = new StringBuilder();
            // Set to 0 only when the key is absent, so failures counted by the POST survive a
            // reload of this page within the same session.
            Session["LockOutCount"] = Session["LockOutCount"] ?? 0;

            // Only the presence of the parameter matters. "?ShowExitButton=" and
            // "?ShowExitButton=false" both yield a non-null value and turn the button on.
            if (Request.QueryString["ShowExitButton"] != null)
            {
                Session["ShowExitButton"] = true;
            }
            else
            {
                Session["ShowExitButton"] = false;
            }

            // Reads every settings row with no filter.
            strBuilder.AppendFormat("Select * from PR_SystemSettings");
            try
            {
                var listSystemSettings = pObject.GetAllSystemSettings(strBuilder.ToString());

                if (listSystemSettings.Count > 0)
                {
                    // Each row writes the same session keys, so with several rows the values of
                    // the last row win.
                    for (int i = 0; i < listSystemSettings.Count; i++)
                    {
                        Session["PasswordResetBruteForceLockout"] = Convert.ToInt32(listSystemSettings[i].BruteForceAttempts);
                        Session["PasswordResetBuildNo"] = Convert.ToInt16(listSystemSettings[i].BuildNo);
                        // Stored from a fixed literal, not from the settings row.
                        Session["PasswordResetPortalAppBuildNo"] = Convert.ToInt16("8114");

                        // Null settings become empty strings, so later ToString calls on these
                        // session keys, such as the ExitReturnURL test below, never meet null.
                        Session["BackgroundImage"] = listSystemSettings[i].BackgroundImage == null ? "" : listSystemSettings[i].BackgroundImage.ToString();
                        Session["CssStyle"] = listSystemSettings[i].CSSFile == null ? "" : listSystemSettings[i].CSSFile.ToString();
                        Session["EnrollmentError"] = listSystemSettings[i].EnrollmentError == null ? "" : listSystemSettings[i].EnrollmentError.ToString();
                        // This key and the next one end with a space, so any reader must use the
                        // identical string, space included.
                        Session["SubscriptionError "] = listSystemSettings[i].SubscriptionError == null ? "" : listSystemSettings[i].SubscriptionError.ToString();
                        Session["VerificationPolicyError "] = listSystemSettings[i].VerificationPolicyError == null ? "" : listSystemSettings[i].VerificationPolicyError.ToString();
                        Session["LogoFileName"] = listSystemSettings[i].LogoFileName == null ? "" : listSystemSettings[i].LogoFileName.ToString();
                        // A null column means false. Any other value goes through
                        // Convert.ToBoolean, which accepts a bool or the strings "True"/"False".
                        Session["UseRegExMatchingBadPasswords"] = (listSystemSettings[i].UseRegExMatchingBadPasswords == null ? false : Convert.ToBoolean(listSystemSettings[i].UseRegExMatchingBadPasswords));
                        Session["PwnedCheck"] = (listSystemSettings[i].PwnedCheck == null ? false : Convert.ToBoolean(listSystemSettings[i].PwnedCheck));
                        model.ShowDomainList = listSystemSettings[i].ShowDomainList;
                        // The return URL is HTML-encoded before it is stored, so it is kept in
                        // session in its encoded form.
                        Session["ExitReturnURL"] = listSystemSettings[i].ExitReturnURL == null ? "" : HttpUtility.HtmlEncode(listSystemSettings[i].ExitReturnURL.ToString());

                        // Only applies when the query parameter was absent. Then the button shows
                        // exactly when a return URL is configured: "" gives false, any other value
                        // gives true. A present parameter keeps it on regardless of the URL.
                        if (Session["ShowExitButton"].ToString().ToLower() == "false")
                        {
                            if (Session["ExitReturnURL"].ToString() == "")
                            {
                                Session["ShowExitButton"] = false;
                            }
                            else
                            {
                                Session["ShowExitButton"] = true;
                            }
                        }
                        // Copied to session so the POST Index knows whether to rebuild the domain
                        // list when it redisplays the form.
                        Session["ShowDomainList"] = model.ShowDomainList;
                        if (model.ShowDomainList)
                        {
                            strBuilder.Clear();
                            // Returns each domain's NetBIOS name and a label that falls back to
                            // the NetBIOS name when DomainLabel is NULL or empty.
                            strBuilder.AppendFormat("SELECT ADDomainNetBIOS,CASE WHEN DomainLabel IS NULL OR DomainLabel='' THEN ADDomainNetBIOS ELSE DomainLabel END AS DomainLabel FROM [dbo].[PR_ADDomains]");
                            var ADDomainList = pObject.GetADDomains(strBuilder.ToString());
                            var DomainList = new List<KeyValuePair<string, string>>();
                            for (int j = 0; j < ADDomainList.Count; j++)
                            {
                                // Key is the NetBIOS name, value the display label. Rows keep the
                                // order the query returns them in.
                                DomainList.Add(new KeyValuePair<string, string>(ADDomainList[j].ADDomainNetBIOS, ADDomainList[j].DomainLabel));
                            }
                            model.DomainList = DomainList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message and any inner exception object are kept in session for the error
                // page.
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null)
                {
                    Session["GenericErrorInner"] = ex.InnerException;
                }

                strBuilder.Clear();
                string innerException = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                // The text is spliced into a quoted SQL literal below. Ampersands and line breaks
                // are removed and single quotes doubled, so "can't" is stored as "can''t" inside
                // the statement.
                innerException = innerException.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                // DateTime.Now is local time; the format appends a literal Z to it without
                // converting to UTC.
                strBuilder.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", innerException, "Error");
                // If writing the debug row fails, that failure is swallowed and the user gets the
                // same error redirect.
                try
                {
                    pObject.InsertRecordInDB(strBuilder.ToString());
                }
                catch (Exception)
                {
                    return RedirectToAction("GenericError", "Error");
                }
                return RedirectToAction("GenericError", "Error");
            }
            return View(model);
        }

        /// <summary>
        /// Authenticates a user before enrollment. The name is resolved in stages: exact UserID,
        /// then user principal name, then each configured domain prefix. The password is then
        /// checked against the chosen domain's controller. Every failure increments the session
        /// LockOutCount, and once it exceeds PasswordResetBruteForceLockout the user is sent to the
        /// lockout page. Paths that do not return early fall through to redisplay the form with
        /// ViewBag.ErrorMessage.
        /// </summary>
        [HttpPost]
        public ActionResult Index(ResetModel model)
        {
            var strBuilder = new StringBuilder();
            string AuditActivityText = "";
            string username = "";
            try
            {
                bool matchedNextLevel = false;

                // Checked before any input is examined, so a failed check answers every post with
                // the ServiceUnavailable view.
                if (!pObject.CheckLicense(1))
                {
                    return View("ServiceUnavailable");
                }
                AuditActivityIdentify = "Enrollment Authentication Failed";

                // Both fields empty gives this message. A name with an empty password continues to
                // the lookups. An empty name with a password reaches the final else and shows
                // "Please enter Username".
                if ((model.Username == "" || model.Username == null) && (model.Password == "" || model.Password == null))
                {
                    ViewBag.ErrorMessage = "Please enter Username and Password";
                    return View(model);
                }
                else if (model.Username != "" && model.Username != null)
                {
                    // Keeps the bare typed name for the principal-name lookups, while
                    // model.Username may gain a domain prefix.
                    username = model.Username;
                    if (!string.IsNullOrEmpty(model.DomainName))
                    {
                        model.Username = model.DomainName + "\\" + model.Username;
                    }
                    // First attempt: exact match on the stored UserID.
                    List<EnrollmentModel> checkEnrolled = pObject.CheckEnrollmentByUserID(model.Username);
                    if (checkEnrolled.Count == 0)
                    {
                        strBuilder.Clear();
                        if (!string.IsNullOrEmpty(model.DomainName))
                        {
                            // With a chosen domain, the proxy gets the prefix "CORP\" and the bare
                            // name separately.
                            checkEnrolled = pObject.CheckEnrollmentByUserIDAndUserPrincipalName(model.DomainName + "\\", username);
                        }
                        else
                        {
                            checkEnrolled = pObject.CheckEnrollmentByUserPrincipalName(username);
                        }
                        // A principal-name hit replaces the typed name with the stored UserID, so
                        // the later backslash tests see that ID's form.
                        if (checkEnrolled.Count > 0 && !string.IsNullOrEmpty(checkEnrolled[0].UserID))
                        {
                            model.Username = checkEnrolled[0].UserID;
                        }
                    }
                    // Still no match and the name has no domain part: every configured domain is
                    // tried as a prefix.
                    if (checkEnrolled.Count == 0 && model.Username.IndexOf('\\') == -1)
                    {
                        strBuilder.Clear();
                        strBuilder.AppendFormat("Select * from PR_ADDomains");
                        var listDomains = pObject.GetADDomains(strBuilder.ToString());
                        if (listDomains.Count > 0)
                        {
                            strBuilder.Clear();
                            int checkDuplicateUsers = 0;
                            string domainName = "";
                            string domainControllerFQDN = "";
                            List<EnrollmentModel> updatedEnrolledModel = new List<EnrollmentModel>();
                            // Always true here, because the enclosing test already required at
                            // least one domain.
                            if (listDomains.Count >= 1)
                            {
                                // Each domain whose prefixed name is enrolled increments
                                // checkDuplicateUsers. The enrollment rows, domain name and
                                // controller address kept are those of the last matching domain.
                                for (int d = 0; d < listDomains.Count; d++)
                                {
                                    var NewDomainUserName = listDomains[d].ADDomainNetBIOS + "\\" + model.Username;
                                    var getEnrolled = pObject.CheckEnrollmentByUserID(NewDomainUserName);
                                    if (getEnrolled.Count > 0)
                                    {
                                        updatedEnrolledModel = getEnrolled;
                                        checkDuplicateUsers = checkDuplicateUsers + 1;
                                        domainName = listDomains[d].ADDomainNetBIOS;
                                        // An empty DomainControllerFQDN falls back to the domain's
                                        // FQDN. Only an empty string triggers the fallback, not
                                        // null.
                                        if (listDomains[d].DomainControllerFQDN == "")
                                        {
                                            domainControllerFQDN = listDomains[d].FQDN;
                                        }
                                        else
                                        {
                                            domainControllerFQDN = listDomains[d].DomainControllerFQDN;
                                        }
                                        matchedNextLevel = true;
                                    }
                                }
                            }
                            // The same bare name is enrolled under two or more domains, so the
                            // user must type the domain. The audit row carries no first name or
                            // surname, and View("Index") is rendered without the model.
                            if (checkDuplicateUsers > 1)
                            {
                                ViewBag.ErrorMessage = "Duplicate user found. Please use format domain\\username";
                                strBuilder.Clear();
                                AuditActivityText = "User " + model.Username.ToLower() + " failed to authenticate their Active Directory account to finish the enrollment process as duplicate users were found";
                                AuditActivityIdentify = " Enrollment Authentication Failed";
                                pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");
                                return View("Index");
                            }

                            else if (updatedEnrolledModel.Count > 0)
                            {
                                model.Username = domainName + "\\" + model.Username;
                                // Name and password are URL-encoded before they reach the proxy,
                                // so "p&ss word" is passed as "p%26ss+word".
                                if (pObject.IsAuthenticated(Url.Encode(model.Username), Url.Encode(model.Password), domainControllerFQDN))
                                {
                                    // A success clears the failure count and records the signed-in
                                    // name that IsSignedIn compares against in every enrollment
                                    // action.
                                    Session["LockOutCount"] = 0;
                                    Session["SignedInUsername"] = model.Username;
                                    // On this path the URL-encoded name is passed to the policy
                                    // query. The single-match paths below pass it unencoded.
                                    var VerificationMethod = pObject.QueryVerificationPolicyForUser(Url.Encode(model.Username));
                                    // A result of 0 means no verification method applies to the
                                    // user, which leads to the policy error page.
                                    if (VerificationMethod == 0)
                                    {
                                        return RedirectToAction("VerificationPolicyError", "Error");
                                    }
                                    else
                                    {
                                        model.VerificationMethod = VerificationMethod;
                                        AddAuditRecordEnrollmentAuthSuccessfull(model.Username, updatedEnrolledModel[0].FirstName, updatedEnrolledModel[0].Surname);
                                        return RedirectByVerificationMethod(model.VerificationMethod, model);
                                    }
                                }
                                else
                                {
                                    // The lockout triggers only when the count exceeds the
                                    // threshold. With a threshold of 3, failures one to three show
                                    // the message and the fourth redirects to SessionLockedOut.
                                    Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                                    if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                                    {
                                        AddAuditRecordAccountLockedWithFirstName(model.Username, updatedEnrolledModel[0].FirstName, updatedEnrolledModel[0].Surname);
                                        return RedirectToAction("SessionLockedOut", "Error");
                                    }
                                    else
                                    {
                                        AddAuditRecordWrongUserNamePwdWithFirstName(model.Username, updatedEnrolledModel[0].FirstName, updatedEnrolledModel[0].Surname);
                                        ViewBag.ErrorMessage = "Incorrect UserName or Password";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No domains are configured, so the name cannot be qualified and the
                            // attempt counts as a failure.
                            Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                            if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                            {
                                AddAuditRecordAccountLocked(model.Username);
                                return RedirectToAction("SessionLockedOut", "Error");
                            }
                            else
                            {
                                AddAuditRecordWrongUserNamePwd(model.Username);
                                ViewBag.ErrorMessage = "Account does not exist in Portal";
                            }
                        }
                    }
                    // Reached when none of the lookups matched. A domain-scan match sets
                    // matchedNextLevel, which skips this block even when its password check
                    // failed.
                    if (checkEnrolled.Count == 0 && !matchedNextLevel)
                    {
                        Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                        if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                        {
                            AddAuditRecordAccountLocked(model.Username);
                            return RedirectToAction("SessionLockedOut", "Error");
                        }
                        else
                        {
                            AddAuditRecordWrongUserNamePwd(model.Username);
                            ViewBag.ErrorMessage = "Account does not exist in Portal";
                        }
                    }
                    else if (checkEnrolled.Count > 1)
                    {
                        ViewBag.ErrorMessage = "Duplicate user found. Please use format domain\\username";
                        strBuilder.Clear();
                        AuditActivityText = "User " + model.Username.ToLower() + " failed to authenticate their Active Directory account to finish the enrollment process as duplicate users were found";
                        AuditActivityIdentify = " Enrollment Authentication Failed";
                        pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");
                        return View("Index");
                    }
                    else if (checkEnrolled.Count == 1)
                    {
                        if (model.Username.IndexOf('\\') > -1)
                        {
                            // Looks up the domain by the part before the backslash. If no domain
                            // row is found, nothing is checked or counted, and the form is
                            // redisplayed without a message.
                            var listDomain = pObject.GetADDomainsByUserID(model.Username.Split('\\')[0]);
                            if (listDomain.Count > 0)
                            {
                                string domainControllerFQDN = "";
                                if (listDomain[0].DomainControllerFQDN == "")
                                {
                                    domainControllerFQDN = listDomain[0].FQDN;
                                }
                                else
                                {
                                    domainControllerFQDN = listDomain[0].DomainControllerFQDN;
                                }
                                if (pObject.IsAuthenticated(Url.Encode(model.Username), Url.Encode(model.Password), domainControllerFQDN))
                                {
                                    Session["LockOutCount"] = 0;
                                    Session["SignedInUsername"] = model.Username;
                                    // The policy query receives the plain, unencoded name here.
                                    var VerificationMethod = pObject.QueryVerificationPolicyForUser(model.Username);
                                    if (VerificationMethod == 0)
                                    {
                                        return RedirectToAction("VerificationPolicyError", "Error");
                                    }
                                    else
                                    {
                                        model.VerificationMethod = VerificationMethod;
                                        AddAuditRecordEnrollmentAuthSuccessfull(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                        return RedirectByVerificationMethod(model.VerificationMethod, model);
                                    }
                                }
                                else
                                {
                                    // Same counting rule as above: a redirect once the count
                                    // exceeds the threshold, otherwise an audit row and the
                                    // message.
                                    Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                                    if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                                    {
                                        AddAuditRecordAccountLockedWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                        return RedirectToAction("SessionLockedOut", "Error");
                                    }
                                    else
                                    {
                                        AddAuditRecordWrongUserNamePwdWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                        ViewBag.ErrorMessage = "Incorrect UserName or Password";
                                    }
                                }
                            }
                        }
                        // A single enrollment row whose name has no domain part. Only the first
                        // domain returned by the query is tried, not every domain.
                        if (checkEnrolled.Count == 1 && model.Username.IndexOf('\\') == -1)
                        {
                            strBuilder.Clear();
                            strBuilder.AppendFormat("Select * from PR_ADDomains");
                            var listDomains = pObject.GetADDomains(strBuilder.ToString());
                            if (listDomains.Count > 0)
                            {
                                var getEnrolled = pObject.CheckEnrollmentByUserID(listDomains[0].ADDomainNetBIOS + "\\" + model.Username);
                                // More than one row under the first domain's prefix is reported as
                                // a duplicate, with an audit row that carries no names.
                                if (getEnrolled.Count > 1)
                                {
                                    ViewBag.ErrorMessage = "Duplicate user found. Please user format domain\\username";
                                    strBuilder.Clear();
                                    AuditActivityText = "User " + model.Username.ToLower() + " failed to authenticate their Active Directory account to finish the enrollment process as duplicate users were found";
                                    AuditActivityIdentify = " Enrollment Authentication Failed";
                                    pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, model.Username.ToLower(), "", "");
                                    return View("Index");
                                }
                                else if (getEnrolled.Count > 0)
                                {
                                    // The name gains the first domain's prefix before
                                    // authentication, and it is this prefixed form that is stored
                                    // as SignedInUsername on success.
                                    model.Username = listDomains[0].ADDomainNetBIOS + "\\" + model.Username;
                                    string domainControllerFQDN = "";
                                    if (listDomains[0].DomainControllerFQDN == "")
                                    {
                                        domainControllerFQDN = listDomains[0].FQDN;
                                    }
                                    else
                                    {
                                        domainControllerFQDN = listDomains[0].DomainControllerFQDN;
                                    }
                                    if (pObject.IsAuthenticated(Url.Encode(model.Username), Url.Encode(model.Password), domainControllerFQDN))
                                    {
                                        Session["LockOutCount"] = 0;
                                        Session["SignedInUsername"] = model.Username;
                                        // As on the other single-match path, the policy query
                                        // receives the unencoded name.
                                        var VerificationMethod = pObject.QueryVerificationPolicyForUser(model.Username);
                                        if (VerificationMethod == 0)
                                        {
                                            return RedirectToAction("VerificationPolicyError", "Error");
                                        }
                                        else
                                        {
                                            model.VerificationMethod = VerificationMethod;
                                            // The audit names come from the original single
                                            // enrollment row, not from getEnrolled.
                                            AddAuditRecordEnrollmentAuthSuccessfull(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                            return RedirectByVerificationMethod(model.VerificationMethod, model);
                                        }
                                    }
                                    else
                                    {
                                        Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                                        if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                                        {
                                            AddAuditRecordAccountLockedWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                            return RedirectToAction("SessionLockedOut", "Error");
                                        }
                                        else
                                        {
                                            AddAuditRecordWrongUserNamePwdWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                            ViewBag.ErrorMessage = "Incorrect UserName or Password";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Session["LockOutCount"] = Convert.ToInt32(Session["LockOutCount"]) + 1;
                                if (Convert.ToInt32(Session["LockOutCount"]) > Convert.ToInt32(Session["PasswordResetBruteForceLockout"]))
                                {
                                    AddAuditRecordAccountLockedWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                    return RedirectToAction("SessionLockedOut", "Error");
                                }
                                else
                                {
                                    AddAuditRecordWrongUserNamePwdWithFirstName(model.Username, checkEnrolled[0].FirstName, checkEnrolled[0].Surname);
                                    ViewBag.ErrorMessage = "Account does not exist in Portal";
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Only reached with an empty name and a non-empty password.
                    ViewBag.ErrorMessage = "Please enter Username";
                }
                // Every path that did not return early redisplays the form, so the domain list is
                // queried again and attached to the model the view receives.
                if (Convert.ToBoolean(Session["ShowDomainList"]))
                {
                    strBuilder.Clear();
                    strBuilder.AppendFormat("SELECT ADDomainNetBIOS,CASE WHEN DomainLabel IS NULL OR DomainLabel='' THEN ADDomainNetBIOS ELSE DomainLabel END AS DomainLabel FROM [dbo].[PR_ADDomains]");
                    var ADDomainList = pObject.GetADDomains(strBuilder.ToString());
                    var DomainList = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < ADDomainList.Count; i++)
                    {
                        DomainList.Add(new KeyValuePair<string, string>(ADDomainList[i].ADDomainNetBIOS, ADDomainList[i].DomainLabel));
                    }
                    model.DomainList = DomainList;

                }
            }
            catch (System.Exception ex)
            {
                Session["GenericError"] = ex.Message;
                if (ex.InnerException != null)
                {
                    Session["GenericErrorInner"] = ex.InnerException;
                }
                ViewBag.ErrorMessage = "An error occured while processing your request.";
                strBuilder.Clear();
                AuditActivityText = "Error Code = " + ex.Message + ", StackTrace = " + ex.StackTrace;
                // Same cleanup as in the GET handler: ampersands and line breaks are dropped and
                // single quotes doubled for the quoted SQL literal.
                AuditActivityText = AuditActivityText.Replace("&", "").Replace("\r", "").Replace("\n", "").Replace("'", "''");
                strBuilder.AppendFormat("INSERT INTO DebugInfo(DebugDateTime,Category,DebugInformation,EventType) VALUES('{0}','{1}','{2}','{3}')", DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), "Password Reset Portal Error", AuditActivityText, "Error");
                pObject.InsertRecordInDB(strBuilder.ToString());
                return RedirectToAction("GenericError", "Error");
            }
            // Redisplays the form with whatever ViewBag.ErrorMessage the path set, or none.
            return View(model);
        }

        public void AddAuditRecordWrongUserNamePwd(string username)
        {
            var AuditActivityText = "User " + username + " failed to authenticate their Active Directory account to finish the enrollment process because Username or Password incorrect";
            AuditActivityIdentify = "Enrollment Authentication Failed";
            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, username.ToLower());
        }
        /// <summary>
        /// Variant that names the person; the first name and surname go into both the sentence and
        /// separate columns.
        /// </summary>
        public void AddAuditRecordWrongUserNamePwdWithFirstName(string username, string firstname, string surname)
        {
            var AuditActivityText = "User " + firstname + " " + surname + " (" + username + ") failed to authenticate their Active Directory account to finish the enrollment process because Username or Password incorrect";
            AuditActivityIdentify = "Enrollment Authentication Failed";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, surname);
        }
        /// <summary>
        /// Written when the failure count has passed the lockout threshold and the person's names
        /// are unknown.
        /// </summary>
        public void AddAuditRecordAccountLocked(string username)
        {
            var AuditActivityText = "User " + username + " failed to authenticate their Active Directory account to finish the enrollment process because Account Locked Out";
            AuditActivityIdentify = "Enrollment Authentication Failed";
            pObject.InsertAuditRecord(AuditActivityText, AuditActivityIdentify, username.ToLower());
        }
        /// <summary>
        /// Lockout variant that names the person.
        /// </summary>
        public void AddAuditRecordAccountLockedWithFirstName(string username, string firstname, string surname)
        {
            var AuditActivityText = "User " + firstname + " " + surname + " (" + username + ") failed to authenticate their Active Directory account to finish the enrollment process because Account Locked Out";
            AuditActivityIdentify = "Enrollment Authentication Failed";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, surname);
        }
        /// <summary>
        /// Written once the password has passed and a verification method is known, just before the
        /// method view is shown.
        /// </summary>
        public void AddAuditRecordEnrollmentAuthSuccessfull(string username, string firstname, string surname)
        {
            var AuditActivityText = "User " + firstname + " " + surname + " (" + username + ") successfully authenticated their Active Directory account, allowing them to progress to the Enrollment screen";
            AuditActivityIdentify = "Enrollment Authentication Successful";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, surname);
        }

        /// <summary>
        /// Returns the first IPv4 address in the DNS entry for this machine's host name, in list
        /// order. It throws when the entry holds only IPv6 addresses or none.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        /// <summary>
        /// Picks the view for the user's verification method and fills the model from the first
        /// account row. Because the method is public it can also be requested directly, so it first
        /// checks that the session signed in as model.Username and otherwise redirects to Index.
        /// </summary>
        public ActionResult RedirectByVerificationMethod(int verificationMethod, ResetModel model)
        {
            if (!IsSignedIn(model.Username)) return RedirectToAction("Index");
            var listUserAccounts = pObject.GetUserAccountInfo(model.Username);

            // The PIN length is looked up per method for every case, even methods that do not use
            // it.
            model.PinCodeLength = pObject.QueryVerificationPolicyForTempPinLength(verificationMethod);

            // Cases "1" to "10" each render a view named for the method. Any other number falls to
            // default, which returns null; MVC runs a null action result as an empty response.
            switch (verificationMethod.ToString())
            {
                #region OTP
                case "1":
                    if (listUserAccounts.Count > 0)
                    {
                        model.TOTPClockDrift = listUserAccounts[0].TOTPClockDrift;
                        model.TOTPTimeStep = listUserAccounts[0].TOTPTimeStep;
                        model.HOTPUserCounter = listUserAccounts[0].HOTPUserCounter;
                        model.HOTPOTPDigits = listUserAccounts[0].HOTPOTPDigits;
                        model.OTPType = listUserAccounts[0].OTPType;
                        model.SID = listUserAccounts[0].SID;
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;

                        // The stored secret bytes are hex-encoded for the proxy to decrypt. The
                        // decrypted text is split on the '¿' character and its second segment
                        // becomes the PIN: "a¿b" gives "b".
                        if (listUserAccounts[0].OTPSecretKey != null)
                        {
                            string secretKey = this.ToHexString(listUserAccounts[0].OTPSecretKey);
                            string decryptedKey = pObject.GetOTPSecretKeyDecrypted(secretKey);
                            var splitSecretValues = decryptedKey.Split('¿');
                            if (splitSecretValues.Length > 0)
                            {
                                model.PIN = splitSecretValues[1];
                            }
                        }
                        // Clearing ModelState makes the view render the values just set on the
                        // model, instead of the values posted with the sign-in form.
                        ModelState.Clear();
                    }
                    return View("Otp", model);
                #endregion
                #region Radius
                // Cases 2 to 6 differ only in which per-method account field is copied into
                // SetUsername and which view is rendered.
                case "2":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SetUsername = listUserAccounts[0].RADIUSUserName.ToString();
                        ModelState.Clear();
                    }
                    return View("Radius", model);
                #endregion
                #region SecurID
                case "3":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SetUsername = listUserAccounts[0].SecurIDUserID.ToString();
                        ModelState.Clear();
                    }
                    return View("SecurID", model);
                #endregion
                #region AuthAnvil
                case "4":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SetUsername = listUserAccounts[0].AuthAnvilUsername.ToString();
                        ModelState.Clear();
                    }
                    return View("AuthAnvil", model);
                #endregion
                #region Duo
                case "5":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SetUsername = listUserAccounts[0].DuoUserName.ToString();
                        ModelState.Clear();
                    }
                    return View("Duo", model);
                #endregion
                #region SafeNet
                case "6":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SetUsername = listUserAccounts[0].SafeNetUserName.ToString();
                        ModelState.Clear();
                    }
                    return View("SafeNet", model);
                #endregion
                #region Temp Pin Code
                case "7":
                    if (listUserAccounts.Count > 0)
                    {
                        if (listUserAccounts[0].TempPinCodeEmailAddress != null)
                        {
                            // The temporary PIN email address is stored encrypted. Like case 1,
                            // the second '¿'-separated segment of the decrypted text is used, here
                            // as SetUsername.
                            string tempEmailAddress = this.ToHexString(listUserAccounts[0].TempPinCodeEmailAddress);
                            string decryptedKey = pObject.GetTempEmailAddressDecrypted(tempEmailAddress);
                            var splitSecretValues = decryptedKey.Split('¿');
                            if (splitSecretValues.Length > 0)
                            {
                                model.SetUsername = splitSecretValues[1];
                            }
                        }
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SID = listUserAccounts[0].SID;
                        ModelState.Clear();
                    }
                    return View("TempPinCode", model);
                #endregion
                #region Google
                case "8":
                    if (listUserAccounts.Count > 0)
                    {
                        if (listUserAccounts[0].GoogleTFSecretKey != null)
                        {
                            string secretKey = this.ToHexString(listUserAccounts[0].GoogleTFSecretKey);
                            // Unlike cases 1, 7 and 9, the decrypted key is used whole, without
                            // splitting. An empty result leaves PIN unset.
                            string decryptedKey = pObject.GetGoogleSecretKeyDecrypted(secretKey);
                            if (decryptedKey != "")
                            {
                                model.PIN = decryptedKey;
                            }
                        }
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SID = listUserAccounts[0].SID.ToString();
                        ModelState.Clear();
                    }
                    return View("Google", model);
                #endregion
                #region StandardPinNumber
                case "9":

                    if (listUserAccounts.Count > 0)
                    {
                        if (listUserAccounts[0].PINNumber != null)
                        {
                            // Same decrypt-and-split steps as case 1, applied to the stored PIN
                            // number.
                            string secretKey = this.ToHexString(listUserAccounts[0].PINNumber);
                            string decryptedKey = pObject.GetPINNumberDecrypted(secretKey);
                            var splitSecretValues = decryptedKey.Split('¿');
                            if (splitSecretValues.Length > 0)
                            {
                                model.PIN = splitSecretValues[1];
                            }
                        }
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SID = listUserAccounts[0].SID.ToString();
                        ModelState.Clear();
                    }
                    return View("Standard", model);
                #endregion
                #region Enter Questions & Answers
                case "10":
                    if (listUserAccounts.Count > 0)
                    {
                        model.FirstName = listUserAccounts[0].FirstName;
                        model.Surname = listUserAccounts[0].Surname;
                        model.SID = listUserAccounts[0].SID;
                        ModelState.Clear();
                    }
                    // The question list is loaded even when no account row was found, so the view
                    // always has the questions.
                    model.QuestionsList = pObject.GetAllQuestions("Select * from [dbo].[PR_Questions]");
                    return View("QuestionAnswers", model);
                #endregion
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so {0x0A, 0xFF} gives "0aff". Null input
        /// returns null and an empty array returns "".
        /// </summary>
        public string ToHexString(byte[] hex)
        {
            if (hex == null)
                return null;
            if (hex.Length == 0)
                return string.Empty;
            var s = new StringBuilder();
            foreach (byte b in hex)
            {
                s.Append(b.ToString("x2"));
            }
            return s.ToString();
        }

        #region Standard PIN Number
        /// <summary>
        /// Each method has a GET action that renders its view with the bound model and a POST
        /// action that saves the enrollment.
        /// </summary>
        public ActionResult Standard(ResetModel model)
        {
            return View(model);
        }
        [HttpPost]
        public ActionResult StandardPost(ResetModel model)
        {
            // && short-circuits, so the proxy update runs only when the posted name equals the
            // signed-in session name. A mismatch and a failed update both return "Err".
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStandardPIN(model.Username, model.Password, model.SID))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "PIN Number", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region SecurID
        public ActionResult SecurID(ResetModel model)
        {
            return View(model);
        }
        [HttpPost]
        public ActionResult SecurIDPost(ResetModel model)
        {
            // The third argument names the account field to update, the same field
            // RedirectByVerificationMethod reads for this method.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatus(model.Username, model.SetUsername, "SecurIDUserID"))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "RSA SecurID Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region Temporary PIN Code
        public ActionResult TempPinCode(ResetModel model)
        {
            return View(model);
        }
        [HttpPost]
        public ActionResult TempPinCodePost(ResetModel model)
        {
            // The whole model goes to the proxy, which extracts what it needs.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentTempPinCode(model))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "Email Temporary PIN Code", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region AuthAnvil
        public ActionResult AuthAnvil(ResetModel model)
        {
            return View(model);
        }
        [HttpPost]
        public ActionResult AuthAnvilPost(ResetModel model)
        {
            // Same guard-then-update pattern, writing SetUsername into this method's field.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatus(model.Username, model.SetUsername, "AuthAnvilUsername"))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "AuthAnvil Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region GoogleAuthenticator
        public ActionResult Google(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult GooglePost(ResetModel model)
        {
            // For this method the Password field carries the value to store, together with the SID
            // set when the view was prepared.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentGoogle(model.Username, model.Password, model.SID))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "Google Authenticator Secret Key", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }


        [HttpPost]
        public ActionResult GenerateRandom(string username)
        {
            // Returns whatever the proxy generates for the given name, as the JSON property r. No
            // session check is applied here.
            string secretKey = pObject.GetSecretKey(username);
            return Json(new { r = secretKey });
        }

        [HttpPost]
        public ActionResult GenerateRandomForOTP(ResetModel model)
        {
            // Like GenerateRandom, but the proxy receives the whole model.
            string secretKey = pObject.GenerateRandomForOTP(model);
            return Json(new { r = secretKey });
        }
        #endregion

        #region Duo
        public ActionResult Duo(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult DuoPost(ResetModel model)
        {
            // Same guard-then-update pattern, using this method's own account field name.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatus(model.Username, model.SetUsername, "DuoUserName"))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "Duo Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region SafeNet
        public ActionResult SafeNet(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult SafeNetPost(ResetModel model)
        {
            // Same guard-then-update pattern for case 6's account field.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatus(model.Username, model.SetUsername, "SafeNetUserName"))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "Safenet Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region OTP
        public ActionResult Otp(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult OtpPost(ResetModel model)
        {
            // The whole model is passed, so the one-time-password settings prefilled in case 1
            // travel back with the post.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatusOTP(model))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "One-Time Passwords (TOTP or HOTP)", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion

        #region Radius
        public ActionResult Radius(ResetModel model)
        {
            return View(model);
        }

        [HttpPost]
        public ActionResult RadiusPost(ResetModel model)
        {
            // Same guard-then-update pattern for case 2's account field.
            if (IsSignedIn(model.Username) && pObject.UpdateEnrollmentStatus(model.Username, model.SetUsername, "RADIUSUserName"))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "RADIUS Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion
        /// <summary>Whether this session signed in to the directory as that user</summary>
        private bool IsSignedIn(string username)
        {
            return username != null && username == Session["SignedInUsername"] as string;
        }

        public ActionResult EnrollmentComplete()
        {
            return View();
        }

        public ActionResult EnrollmentCancelled()
        {
            return View();
        }

        public ActionResult ServiceUnavailable()
        {
            return View();
        }

        /// <summary>
        /// Shared by all the POST actions. The second argument is the method's display text, which
        /// is placed at the end of the audit sentence.
        /// </summary>
        public void AddAuditRecordEnrollmentSuccessfull(string username, string VerificationMethod, string firstname, string lastname)
        {
            var AuditActivityText = "User " + firstname + " " + lastname + " (" + username + ")  successfully enrolled using the Verification Method - " + VerificationMethod;
            AuditActivityIdentify = "Enrollment Successful";
            pObject.InsertAuditRecordWithFirstAndSurname(AuditActivityText, AuditActivityIdentify, username.ToLower(), firstname, lastname);
        }


        #region Question Answers
        public ActionResult QuestionAnswers(ResetModel model)
        {
            return View(model);
        }

        public ActionResult QuestionAnswersPost(ResetModel model)
        {
            // The three answers are URL-encoded before saving, so "blue sky" is passed as
            // "blue+sky". This action has no [HttpPost] attribute, so it answers GET requests too.
            if (IsSignedIn(model.Username) && pObject.UpdateQuestionAnswers(model.Username, model.SID, model.Question1ID, model.Question2ID, model.Question3ID, Url.Encode(model.Answer1), Url.Encode(model.Answer2), Url.Encode(model.Answer3)))
            {
                AddAuditRecordEnrollmentSuccessfull(model.Username, "Question Answers Authentication", model.FirstName, model.Surname);
                return Json(new { r = "Ok" });
            }
            else
            {
                return Json(new { r = "Err" });
            }
        }
        #endregion
    }
}
