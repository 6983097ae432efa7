/*
 * Holds one PR_ADDomains row as four settable string properties, with no logic of its own.
 */
namespace SelfServiceModel
{
    /// <summary>
    /// A row of PR_ADDomains.
    /// </summary>
    public class ADDomainModel
    {
        public string ADDomainNetBIOS { get; set; }
        public string DomainLabel { get; set; }
        public string FQDN { get; set; }
        public string DomainControllerFQDN { get; set; }
    }
}
