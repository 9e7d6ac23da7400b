/*
 * Fetches harvester templates from a web service: the constructor points the base WebService at a
 * solutions/harvestertemplate address under the given base URI, and each query's response text is
 * parsed as JSON into one HarvesterTemplate.
 */
using System;
using System.Web.Script.Serialization;
using VellaTia.Common;
using VellaTia.Harvesters;

namespace VellaTia.Controller
{
    public class HarvesterTemplateService : WebService, IHarvesterTemplateService
    {
        public HarvesterTemplateService( Uri baseUri )
            : base( BuildHtsUri( baseUri ) )
            { }

        public HarvesterTemplate GetHarvesterTemplates( string productQuery )
        {
            string jsonResult = GetResponse( productQuery );
            JavaScriptSerializer js = new JavaScriptSerializer();
            // JavaScriptSerializer fills matching public members from the JSON and throws if the
            // text is not valid JSON.
            HarvesterTemplate template = js.Deserialize<HarvesterTemplate>( jsonResult );
            return template;
        }

        private static Uri BuildHtsUri( Uri baseUri )
        {
            // Appends to the existing path instead of replacing it, so a base of /api or /api/ gives
            // /api/solutions/harvestertemplate.
            return new UriBuilder( baseUri ) { Path = baseUri.AbsolutePath.TrimEnd( '/' ) + "/solutions/harvestertemplate" }.Uri;
        }
    }
}
