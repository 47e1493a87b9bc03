/*
 * Pairs a category name with its application assignments; the list stays null until set.
 */
using System.Collections.Generic;
using WebPortal.Common.Models;

namespace WebPortal.Models
{
    public class ApplicationCategory
    {
        public string Name { get; set; }
        public List<ApplicationAssignment> Applications { get; set; }
    }
}
