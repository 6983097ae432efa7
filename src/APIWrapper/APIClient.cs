using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace APIWrapper
{
    /// <summary>
    /// Calls the back-end API: each call posts a URL-encoded form to BaseURL + action, with the API key
    /// in the APIKey header, and reads back a JsonResponse.
    /// </summary>
    public class APIClient
    {
        private readonly string baseURL;
        private readonly string apiKey;

        public APIClient(string baseURL, string apiKey)
        {
            this.baseURL = baseURL.EndsWith("/") ? baseURL : baseURL + "/";
            this.apiKey = apiKey;
        }

        public JsonResponse Post(string action, string form)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers["APIKey"] = apiKey;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Encoding = Encoding.UTF8;
                    var reply = client.UploadString(baseURL + action, form);
                    return new JavaScriptSerializer().Deserialize<JsonResponse>(reply);
                }
            }
            catch (Exception ex)
            {
                return new JsonResponse { Success = false, ReturnFlag = "F", Message = ex.Message };
            }
        }
    }
}
