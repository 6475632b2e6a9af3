/*
 * Licence details plus a raw permission value, option names and a validity flag.
 */
using System.Collections.Generic;

namespace Dorlario.MachineLicenceManagement.WebApi.DTO
{
    public class CheckedLicence : Licence
    {
        public int Permissions { get; set; }
        public List<string> Options { get; set; }

        public bool IsValid {  get; set; }

        public CheckedLicence()
        {
            // Controller initializers write Options = { ... }, which calls Add on this list, so
            // the list must already exist.
            Options = new List<string>();
        }
    }
}
