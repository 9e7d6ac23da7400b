using System.Collections.Generic;
using IXVEVO.SUDFClient.Model;

namespace IXVEVO.SUDFClient.ScanResult
{
    /// <summary>
    /// Represents scan result.
    /// </summary>
    public class IScanResult
    {
        /// <summary>
        /// The base type for every kind of result. It carries only the GUID shared by message and
        /// update results.
        /// </summary>
        public string GUID { get; set; }
    }

    /// <summary>
    /// Represents scan findings details.
    /// </summary>
    public class SUDFMessageResult : IScanResult
    {
        #region Public Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="SUDFMessageResult" /> class.
        /// </summary>
        /// <param name="item">SUDFMessage</param>
        public SUDFMessageResult(SUDFMessage item)
        {
            this.GUID = item.Guid;
            this.Title = item.Title;
            this.Description = item.Desc;
            this.Severity = item.Severity;
            // The list reference is shared with the catalog entry, not copied.
            this.Categories = item.Categories;
            this.SolutionFlag = item.SolFlag;
            this.HtmlFile = item.HtmlFile;
            this.UseCaseGroup = item.UseCaseGroup;
            this.SearchTagGroup = item.SearchTagGroup;
        }

        #endregion

        #region Public Properties 

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the severity.
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// Gets or sets the SolutionFlag.
        /// </summary>
        public int SolutionFlag { get; set; }


        /// <summary>
        /// Gets or sets the HtmlFile.
        /// </summary>
        public string HtmlFile { get; set; }

        /// <summary>
        /// Gets or sets the UseCaseGroup.
        /// </summary>
        public string UseCaseGroup { get; set; }

        /// <summary>
        /// Gets or sets the Categories.
        /// </summary>
        public List<string> Categories { get; set; }

        /// <summary>
        /// Gets or sets the search tag group.
        /// </summary>
        /// <value>The search tag group.</value>
        public string SearchTagGroup { get; set; }
        #endregion


    }

    /// <summary>
    /// Represents scan findings details.
    /// </summary>
    public class SUDFUpdateResult : IScanResult
    {
        #region Public Constructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="SUDFUpdateResult" /> class.
        /// </summary>
        /// <param name="update">SUDFUpdate</param>
        public SUDFUpdateResult(SUDFUpdate update)
        {
            this.GUID = update.Guid;
            this.Title = update.Title;
            this.Description = update.Desc;
            this.Code = update.Code;
            this.Severity = update.Severity;
            this.Location = update.Location;
            this.LocationUI = update.LocationUI;
            this.Type = update.Type;
            this.Category = update.Category;
            this.Version = update.Version;
            this.SilentInstall = update.SilentInstall;
            // The list reference is shared with the update, not copied.
            this.ReturnCodes = update.ReturnCodes;
            this.AutoInstall = update.AutoInstall;
            this.StorePackages = update.StorePackages;
        }

        #endregion

        #region Public Properties 
        public string Code { get; set; }
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the severity.
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the location UI.
        /// </summary>
        /// <value>The location UI.</value>
        public string LocationUI { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the return codes.
        /// </summary>
        public List<string> ReturnCodes { get; set; }

        /// <summary>
        /// Gets or sets the silent install.
        /// </summary>
        /// <value>The silent install.</value>
        public string SilentInstall { get; set; }

        /// <summary>
        /// Gets or sets the auto install.
        /// </summary>
        /// <value>The auto install.</value>
        public int AutoInstall { get; set; }

        /// <summary>
        /// Gets or sets the store packages.
        /// </summary>
        /// <value>The store packages.</value>
        public string StorePackages { get; set; }

        #endregion


    }
}
