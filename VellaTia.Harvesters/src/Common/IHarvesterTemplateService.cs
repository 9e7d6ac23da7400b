namespace VellaTia.Common
{
    public interface IHarvesterTemplateService
    {
        HarvesterTemplate GetHarvesterTemplates(string productQuery);
    }
}
