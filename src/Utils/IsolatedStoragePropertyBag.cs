using System.Linq;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml.Serialization;

namespace EldeTor.Licensing.Utils
{
    /// <summary>
    /// Keeps a PropertyBag as XML in the per-user, per-assembly isolated store, in a file named
    /// StoreName plus ".dat".
    /// </summary>
    public class IsolatedStoragePropertyBag
    {
        public IsolatedStoragePropertyBag(string storeName)
        {
            StoreName = storeName;
            Properties = new PropertyBag();
            // Loading at construction means a missing or unreadable file yields an empty bag.
            Load();
        }

        /// <summary>
        /// This will be the name of the store
        /// </summary>
        public string StoreName { get; private set; }

        /// <summary>
        /// The Bag that stores the actual data.
        /// </summary>
        public PropertyBag Properties { get; private set; }

        /// <summary>
        /// Remove ALL the properties from the store and saves it.
        /// </summary>
        public void Clear()
        {
            // The bag is replaced and the file overwritten at once, so the emptied state persists.
            Properties = new PropertyBag();
            Save();
        }

        #region IO Operations

        /// <summary>
        /// Loads a Property Bag from the Isolated Store specified.
        /// </summary>
        public void Load()
        {
            using (IsolatedStorageFile IsoStore = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                try
                {
                    // FileMode.Open throws when the file does not exist, and the catch turns that
                    // into an empty bag.
                    using (IsolatedStorageFileStream IsoStream = new IsolatedStorageFileStream(StoreName + ".dat", FileMode.Open, IsoStore))
                    {
                        XmlSerializer xml = new XmlSerializer(typeof(PropertyBag));
                        Properties = (PropertyBag)xml.Deserialize(IsoStream);
                        IsoStream.Close();
                    }
                }
                catch { Properties = new PropertyBag(); }
            }
        }

        /// <summary>
        /// Saves a Property Bag to a new or existing Isolated Store.
        /// </summary>
        public void Save()
        {
            using (IsolatedStorageFile IsoStore = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                // FileMode.Create truncates an existing file, so each save replaces all content.
                // Errors here are not caught.
                using (IsolatedStorageFileStream IsoStream = new IsolatedStorageFileStream(StoreName + ".dat", FileMode.Create, IsoStore))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(PropertyBag));
                    xml.Serialize(IsoStream, Properties);
                    IsoStream.Close();
                }
            }
        }

        #endregion
    }
}
