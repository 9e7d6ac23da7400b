using System;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace VelriFen.Utilities
{
	/// <summary>
	/// This is pure Translation String Building and Handling Class
	/// It imports the Localization strings from a XML file located under Resource folder
	/// and Provides GetTranslationFromKey to retrieve the localized string from Key Name
	/// 
	/// </summary>

	class Localization
	{

		XmlNode transNode;
		string Language = "en-US";
		public  static bool Initialized = false;
		/// <summary>
		/// Created on first use of the class. The UI language is read at that moment and never
		/// re-read.
		/// </summary>
		public static Localization Instance = new Localization();

		private Localization()
		{
			this.Language = SharedCommon.UILanguage; 
			SetTranslationNode(this.Language);
        }

		/// <summary>
		/// This provides the Translated Key  
		/// if the Translation string is not there,
		/// Send the key itself
		/// </summary>
		public string GetTranslationFromKey(string key)
		{
			try
			{
                // The key is used as an XPath expression under the language node, so keys must be
                // valid element names.
                XmlNode node = transNode.SelectSingleNode(key);
                if (node == null)
                    return key;
                return node.InnerText;
			}
			catch
			{
				// This also covers a null transNode, so lookups fall back to the key itself rather
				// than throwing.
				return key;
			}
		}

		/// <summary>
		/// Sets the Translation node
		/// </summary>
		private void SetTranslationNode(string locale)
		{
			using (Stream transStream = GetType().Assembly.GetManifestResourceStream("VelriFen.Resources.HP_Trans.xml"))
			{

				XmlDocument transDoc = new XmlDocument();
				// Clearing the resolver stops the XML load from fetching external DTDs or
				// entities.
				transDoc.XmlResolver = null;
				transDoc.Load(transStream);
                transNode = transDoc.DocumentElement.SelectSingleNode(locale);
				if (transNode == null)
					transNode = transDoc.DocumentElement.SelectSingleNode("en-US");
				Initialized = true;
			}
		}

		//Checks if the Window Layout is RTL(Arabic and Hebrew) and spans the string
		public bool IsRTL()
		{
            // Matches only the exact codes "ar" and "he". A region-qualified code such as "ar-SA"
            // does not match.
            return (Language == "ar" || Language == "he");
		}

		//Sets the Window in RTL Mode and Maintains the TOP Level Layout.
		public void SetRTLMode(Form targetWin)
		{
			if (IsRTL())
			{
				targetWin.SuspendLayout();
				targetWin.RightToLeft = RightToLeft.Yes;
				targetWin.RightToLeftLayout = true;
				targetWin.ResumeLayout();
			}
		}
	}
}
