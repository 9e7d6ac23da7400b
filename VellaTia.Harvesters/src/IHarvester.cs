/*
 * Contract mapping a product instance and template files to harvested files.
 */
using VellaTia.Common;
using System.Collections.Generic;

namespace VellaTia.Harvesters
{
    public interface IHarvester
    {
        IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles);
    }
}
