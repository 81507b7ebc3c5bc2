namespace Evveto.A2Go.SupportFilesCleaner
{
    #region References
    using System.Xml;
    using System.Security;
    #endregion

    /// <summary>
    /// Singleton loading any XML files in order to read/explore contents
    /// </summary>
    public class XmlDoc : XmlDocument
    {
        #region Private fields
        private static XmlDoc instance;
        #endregion

        #region Constructors
        /// <summary>
        /// Protected constructor (singleton pattern)
        /// </summary>
        protected XmlDoc()
            : base()
        {
            // A null resolver stops loaded files from fetching external DTDs or entities.
            this.XmlResolver = null;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Retrieve the only instance of this class that can be used to load any xml documents
        /// </summary>
        /// <returns>Instance containing a XML document ready to be loaded with methods of the XmlDocument</returns>
        public static XmlDoc Instance()
        {
            // This is lazy creation without locking. Every caller shares one document, so a
            // concurrent Load would replace another caller's content.
            return instance ?? (instance = new XmlDoc());
        }
        #endregion
    }
}
