using System.Collections.Generic;

namespace VellaTia.Common
{
    /// <summary>
    /// The template service's answer for a product: the files each harvester is to read.
    /// </summary>
    public class HarvesterTemplate
    {
        public List<TemplateFile> TemplateFiles { get; set; }
    }
}
