/*
 * Registers MVC filters that apply to every controller action.
 */
using System.Web;
using System.Web.Mvc;

namespace SelfServiceRequest
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
            // Passing false turns off request validation, so input that looks like markup is not
            // rejected.
            filters.Add(new ValidateInputAttribute(false));
        }
    }
}
